/*
 * Serializes an optional DateTime as a presence flag from BooleanIO, then, only when a value is
 * present, a big-endian 8-byte millisecond count since 1970 from IntegerIO. Read reverses that
 * layout and returns a UTC DateTime. Write and Read must agree on this order, and a null date
 * takes just the one flag byte.
 */
using System;

using System.IO;

namespace Selrinor
{
    public class DateIO
    {
        public static string GetErrorDomain()
        {
            return "DateIOErrorDomain";
        }

        /// <summary>
        /// Throwing wrapper around the FError overload; unlike the other IO classes' throwing
        /// writers it accepts any Stream.
        /// </summary>
        public static void Write(DateTime? theDateTime, Stream stream)
        {
            FError error = null;
            if (!Write(theDateTime, stream, ref error))
            {
                throw new Exception("error writing date time to memory stream: " + error);
            }
        }
        public static bool Write(DateTime? theDateTime, Stream stream, ref FError error)
        {
            bool hasValue = theDateTime.HasValue;
            if (!BooleanIO.Write(hasValue, stream, ref error))
            {
                return false;
            }
            if (hasValue)
            {
                // Fractions of a millisecond are truncated by the cast to long. A date before
                // 1970 gives a negative value, which is stored as its two's complement bits.
                if (!IntegerIO.WriteUInt64(unchecked((ulong) (long) (Dates.TimeIntervalSince1970(theDateTime.Value) * 1000)), stream, ref error))
                {
                    return false;
                }
            }
            return true;
        }

        public static bool Read(ref DateTime? theDateTime, Stream stream, ref FError error)
        {
            // The result is cleared first, so a failed read or an absent date leaves null.
            theDateTime = null;

            bool hasDate = false;
            if (!BooleanIO.Read(ref hasDate, stream, ref error))
            {
                return false;
            }
            if (hasDate)
            {
                ulong date_ms = 0;
                if (!IntegerIO.ReadUInt64(ref date_ms, stream, ref error))
                {
                    return false;
                }
                double date_ts;
                // Reinterpreting the unsigned bits as long restores negative counts: -1000 ms
                // written as 0xFFFFFFFFFFFFFC18 reads back as -1000, which becomes -1 second after
                // the division by 1000.
                date_ts = (long) date_ms;
                try
                {
                    // An exception from the conversion is reported as an FError with code -1
                    // instead of escaping to the caller.
                    theDateTime = Dates.UtcDateWithTimeIntervalSince1970(date_ts / 1000);
                }
                catch (Exception ex)
                {
                    error = new FError(GetErrorDomain(), -1, ex.Message);
                    return false;
                }
            }
            return true;
        }
    }
}
