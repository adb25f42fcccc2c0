/*
 * Frames a byte array as an unsigned 64-bit length from IntegerIO followed by the raw bytes, and
 * reads such a frame back into a new array. Both steps report failures through FError, and the
 * throwing Write is for in-memory streams.
 */
using System;
using System.IO;
using System.Reflection;
using log4net;

namespace Selrinor
{
	public class DataIO
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		public static string GetErrorDomain() {
			return "DataIOErrorDomain";
		}
		public static void Write( byte[] data, MemoryStream stream ) {
			FError e = null;
			if ( !Write( data, stream, ref e ) ) {
				throw new Exception( "error writing to memory stream: " + e );
			}
		}
		public static bool Write( byte[] data, Stream theStream, ref FError error ) {
			if ( !IntegerIO.WriteUInt64( (ulong)data.Length, theStream, ref error ) ) {
				return false;
			}
			try {
				// An empty array writes the length 0 and no payload.
				theStream.Write( data, 0, data.Length );
			} catch ( Exception e1 ) {
				log.Debug( "DataIO.Write: " + e1.ToString() );
				error = new FError( GetErrorDomain(), -1, e1.Message );
				return false;
			}
			return true;
		}
		public static bool Read( ref byte[] data, Stream theStream, ref FError error ) {
			ulong length = 0;
			if ( !IntegerIO.ReadUInt64( ref length, theStream, ref error ) ) {
				return false;
			}
			
			using ( MemoryStream ms = new MemoryStream() ) {
				// Passing length limits the copy to the bytes the prefix announces; ms collects
				// them, and ToArray gives the caller its own array.
				if ( !Streams.CopyFromStreamToStream( theStream, (long)length, ms, ref error ) ) {
					return false;
				}
				data = ms.ToArray();
			}
			return true;
		}
	}
}
