/*
 * Writes an optional DateTime as a presence flag from BooleanIO and, only when the date is
 * present, a count of milliseconds since 1970 from IntegerIO. Read takes the same two steps in the
 * same order and returns a UTC DateTime.
 */
using System;
using System.IO;

namespace Selrinor
{
	public class DateIO
	{
		public static string GetErrorDomain() {
			return "DateIOErrorDomain";
		}
		
		public static void Write( DateTime? theDateTime, Stream stream ) {
			FError e = null;
			if ( !Write( theDateTime, stream, ref e ) ) {
				throw new Exception( "error writing date time to memory stream: " + e );
			}
		}
		public static bool Write( DateTime? theDateTime, Stream stream, ref FError error ) {
			
			bool dateExists = theDateTime.HasValue;
			if ( !BooleanIO.Write( dateExists, stream, ref error ) ) {
				return false;
			}
			// The count is stored as unsigned. Dates before 1970 produce a negative value, which is
			// stored as its two's complement bits.
			if ( dateExists && !IntegerIO.WriteUInt64( unchecked( (ulong)(long)( Dates.TimeIntervalSince1970( theDateTime.Value ) * 1000.0 ) ), stream, ref error ) ) {
				return false;
			}
			return true;
		}
		
		public static bool Read( ref DateTime? theDateTime, Stream stream, ref FError error ) {
			// The date is cleared first, so a false flag or any failed step leaves the caller with
			// null.
			theDateTime = null;
			
			bool dateExists = false;
			if ( !BooleanIO.Read( ref dateExists, stream, ref error ) ) {
				return false;
			}
			if ( dateExists ) {
				ulong unsigned = 0;
				if ( !IntegerIO.ReadUInt64( ref unsigned, stream, ref error ) ) {
					return false;
				}
				// Casting back to long restores the sign: one second before 1970 was stored as
				// -1000, reads back as -1000, and becomes -1.0 seconds.
				double signedMS = (long)unsigned;
				try {
					theDateTime = Dates.UtcDateWithTimeIntervalSince1970( signedMS / 1000.0 );
				} catch ( Exception e1 ) {
					error = new FError( GetErrorDomain(), -1, e1.Message );
					return false;
				}
			}
			return true;
		}
	}	
}
