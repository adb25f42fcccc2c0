/*
 * Stores a bool as a single byte, 1 for true and 0 for false, and reads it back. The throwing
 * Write wraps the FError-returning one for in-memory streams.
 */
using System;
using System.IO;

namespace Selrinor
{
	public class BooleanIO
	{
		public static string GetErrorDomain() {
			return "BooleanIOErrorDomain";
		}
		public static void Write( bool b, MemoryStream stream ) {
			FError e = null;
			if ( !Write( b, stream, ref e ) ) {
				throw new Exception( "error writing bool to memory stream: " + e );
			}
		}
		public static bool Write( bool b, Stream stream, ref FError error ) {
			byte[] bytes = new byte[1];
			bytes[0] = (byte)( b ? 1 : 0 );
			try {
				stream.Write( bytes, 0, 1 );
			} catch ( Exception e ) {
				error = new FError( GetErrorDomain(), -1, e.Message );
				return false;
			}
			return true;
		}
		
		
		public static bool Read( ref bool value, Stream stream, ref FError error ) {
			try {
				byte[] bytes = new byte[1];
				// Zero bytes read means the stream has ended, and this becomes code -4 rather than
				// an exception.
				if ( stream.Read( bytes, 0, 1 ) < 1 ) {
					error = new FError( GetErrorDomain(), -4, "EOF trying to read 1 byte" );
					return false;
				}
				// Any nonzero byte reads as true, so 2 or 255 both decode as true.
				value = bytes[0] > 0 ? true : false;
			} catch ( Exception e ) {
				error = new FError( GetErrorDomain(), -1, e.Message );
				return false;
			}
			return true;
		}
	}
}
