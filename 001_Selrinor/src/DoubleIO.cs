/*
 * Stores a double as text through StringIO and parses it back under the invariant culture,
 * returning false with a DoubleIOErrorDomain error when the text cannot be parsed.
 */
using System;
using System.Globalization;

using System.IO;

namespace Selrinor
{
    public class DoubleIO
    {
        public static bool Read(ref double d, Stream stream, ref FError error)
        {
            // d is zeroed first, so any failure leaves 0.
            d = 0;
            string str = null;
            if (!StringIO.Read(ref str, stream, ref error))
            {
                return false;
            }
            // A decimal comma, written under another culture, reads the same as a point.
            if (!double.TryParse(str.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                error = new FError("DoubleIOErrorDomain", -1, "invalid double " + str);
                return false;
            }
            return true;
        }
        public static void Write(double d, MemoryStream stream)
        {
            StringIO.Write(d.ToString(), stream);
        }
    }
}
