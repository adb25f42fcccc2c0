using System;

using System.IO;

namespace Selrinor
{
    /// <summary>
    /// Doubles are stored as text through StringIO, not as raw IEEE bytes.
    /// </summary>
    public class DoubleIO
    {
        public static bool Read(ref double d, Stream stream, ref FError error)
        {
            d = 0;
            string str = null;
            if (!StringIO.Read(ref str, stream, ref error))
            {
                return false;
            }
            d = Convert.ToDouble(str);
            return true;
        }
        public static void Write(double d, MemoryStream stream)
        {
            StringIO.Write(d.ToString(), stream);
        }
    }
}
