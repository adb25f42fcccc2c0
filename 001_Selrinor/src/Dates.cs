/*
 * Converts between DateTime values and floating-point second counts measured from two fixed UTC
 * epochs, 1 January 2001 and 1 January 1970, which the private helpers build fresh on each call.
 * Both directions work in whole milliseconds: the outgoing pair truncates ticks to milliseconds
 * before dividing, and the incoming pair floors seconds to milliseconds before adding.
 */
using System;

namespace Selrinor
{
    public static class Dates
    {
        public static double TimeIntervalSinceReferenceDate(this DateTime theDateTime)
        {
            DateTime referenceDateUtc = GetReferenceDateUtc();
            long ticks = referenceDateUtc.Ticks;
            // Ticks are used as they stand, whatever the Kind, so a local time is measured as if
            // it were UTC. Integer division truncates to whole milliseconds first: 15,000 ticks
            // past the epoch (1.5 ms) gives 1 ms, then 0.001 s.
            return ((theDateTime.Ticks - ticks) / TimeSpan.TicksPerMillisecond) / 1000.0;
        }

        public static double TimeIntervalSince1970(this DateTime theDateTime)
        {
            DateTime referenceDateUtc = Get1970DateUtc();
            long ticks = referenceDateUtc.Ticks;
            return ((theDateTime.Ticks - ticks) / TimeSpan.TicksPerMillisecond) / 1000.0;
        }

        public static DateTime UtcDateWithTimeIntervalSinceReferenceDate(double theSeconds)
        {
            // Flooring rounds negative fractions downward: -0.0015 s becomes -1.5 ms, then -2 ms.
            long milliseconds = (long)Math.Floor((double)theSeconds * 1000.0);
            long ticks = TimeSpan.TicksPerMillisecond * milliseconds;
            TimeSpan ts = new TimeSpan(ticks);
            return GetReferenceDateUtc() + ts;
        }

        public static DateTime UtcDateWithTimeIntervalSince1970(double theSeconds)
        {
            if (theSeconds >= 253402300800.0)
            {
                // too large for DateTime; convert to DateTime.MaxValue

                return DateTime.MaxValue.ToUniversalTime();
            }

            long milliseconds = (long)Math.Floor((double)theSeconds * 1000.0);
            long ticks = TimeSpan.TicksPerMillisecond * milliseconds;
            TimeSpan ts = new TimeSpan(ticks);
            DateTime start = Get1970DateUtc();
            DateTime result = start + ts;
            // A result before 1981 is recomputed at 100,000,000 ticks per unit instead of
            // 10,000,000. For example, 100 first gives 00:01:40 on 1 January 1970, then
            // 10,000,000,000 ticks, which is 00:16:40. If the addition overflows, the sign chooses
            // MinValue or MaxValue.
            if (result.Year < 1981)
            {
                ticks = (long)(theSeconds * 100000 * 1000);
                ts = new TimeSpan(ticks);
                try
                {
                    result = start + ts;
                }
                catch (System.ArgumentOutOfRangeException)
                {
                    if (theSeconds < 0)
                    {
                        result = DateTime.MinValue;
                    }
                    else
                    {
                        result = DateTime.MaxValue;
                    }
                }
            }

            return result;
        }

        private static DateTime GetReferenceDateUtc()
        {
            return new DateTime(2001, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }

        private static DateTime Get1970DateUtc()
        {
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        }
    }
}
