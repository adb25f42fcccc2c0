/*
 * Holds a throttle kind, a KBPS rate and a thread count, which HTTPConnection reads to size and
 * pace upload chunks.
 */
using System;

namespace Selrinor
{
    public class HTTPThrottle
    {
        private HTTPThrottleType type;
        private int kbps;
        /// <summary>
        /// Defaults to 1; HTTPConnection divides KBPS by this count and treats any value below 1 as
        /// 1.
        /// </summary>
        private int threadCount = 1;

        public HTTPThrottle(HTTPThrottleType theType, int theKBPS)
        {
            type = theType;
            kbps = theKBPS;
        }
        public HTTPThrottleType Type
        {
            get
            {
                return type;
            }
        }
        public int KBPS
        {
            get
            {
                return kbps;
            }
        }
        public int ThreadCount
        {
            get
            {
                return threadCount;
            }
            set
            {
                threadCount = value;
            }
        }
    }
}
