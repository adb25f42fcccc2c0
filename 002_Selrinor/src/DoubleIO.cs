using System;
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
			d = Convert.ToDouble( s );
			return true;
		}
		
		public static void Write( double d, MemoryStream stream ) {
			StringIO.Write( d.ToString(), stream );
		}
	}
}
