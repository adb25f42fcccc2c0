/*
 * Formats a byte count as a short label in decimal units (powers of 1000) for display.
 */
using System;

namespace Selrinor
{
    public class ByteSize
    {

        public static String GetDescriptionForSize(UInt64 value)
        {
            // The thresholds are strict, so exactly 1,000,000,000 falls to the MB branch as "1000
            // MB", while 1,500,000,000 gives "1.500 GB".
            if (value > 1000 * 1000 * 1000)
            { // Use GB:
                double d = ((double)value) / (1000.0 * 1000.0 * 1000.0);
                return d.ToString("F3") + " GB";
            }
            else if (value > 1000 * 1000)
            { // Use MB
                // Integer division truncates, so 2,999,999 gives "2 MB".
                return (value / (1000 * 1000)).ToString() + " MB";
            }
            else if (value > 1000)
            { // Use KB
                double d = ((double)value) / 1000.0;
                // For example, 1500 gives "1.5 KB".
                return d.ToString("F1") + " KB";
            }
            else if (value > 0)
            { // Use bytes
                return value.ToString() + " byte" + (value == 1 ? "" : "s");
            }
            else
            {
                // Zero gets a bare "0" with no unit.
                return "0";
            }
        }
    }
}
