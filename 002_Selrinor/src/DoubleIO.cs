using System;
using System.Globalization;
using System.IO;

namespace Selrinor
{
	public class DoubleIO
	{
		public static bool Read( ref double d, Stream stream, ref FError error ) {
			d = 0.0;
			string s = null;
			if ( !StringIO.Read( ref s, stream, ref error ) ) {
				return false;
			}
			// A decimal comma, written under another culture, reads the same as a point.
			if ( !double.TryParse( s.Replace( ',', '.' ), NumberStyles.Float, CultureInfo.InvariantCulture, out d ) ) {
				error = new FError( "DoubleIOErrorDomain", -1, "invalid double " + s );
				return false;
			}
			return true;
		}
		
		public static void Write( double d, MemoryStream stream ) {
			StringIO.Write( d.ToString(), stream );
		}
	}
}
