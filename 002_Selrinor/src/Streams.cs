/*
 * Copies bytes between streams and reads a fixed number of bytes, looping because a single Read
 * may return fewer bytes than asked. Failures come back as false or null with an FError in this
 * class's domain: -4 when the source ends early and -1 for an exception, while the bounded copy
 * turns sharing and lock violations into a FileManagerErrorDomain error. The destination is
 * flushed after a complete copy.
 */
using System.Runtime.InteropServices;
using log4net;
using System;
using System.IO;
using System.Reflection;

namespace Selrinor
{
    public class Streams
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public const int STANDARD_LOH_BUFFER_SIZE = 6000000;

        public static string GetErrorDomain()
        {
            return "StreamsErrorDomain";
        }

        public static byte[] ReadExactly(Stream theFrom, int length, ref FError error)
        {
            // The buffer is allocated in full before reading, so a negative length throws here,
            // outside the try.
            byte[] ret = new byte[length];
            int total = 0;
            try
            {
                while (total < length)
                {
                    int left = length - total;

                    int count = theFrom.Read(ret, total, left);
                    // Zero means end of stream; the error records the bytes received so far, and
                    // the partly filled buffer is dropped.
                    if (count <= 0)
                    {
                        log.Debug("Stream.Read returned " + count + " from " + theFrom);
                        error = new FError(GetErrorDomain(), -4, "failed to read " + length + " bytes from stream (received " + total + ")");
                        return null;
                    }
                    total += count;
                }
            }
            catch (Exception e)
            {
                log.Debug("exception in ReadExactly: " + e.Message + "; " + e.StackTrace);
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
            return ret;
        }

        public static bool CopyFromStreamToStream(Stream theFrom, long offset, long length, Stream theTo, ref FError error)
        {
            // Setting Position needs a seekable stream and happens outside the copy's try, so an
            // exception from it reaches the caller.
            theFrom.Position = offset;
            return CopyFromStreamToStream(theFrom, length, theTo, ref error);
        }

        private const int BUFSIZE = 65536;

        public static bool CopyFromStreamToStream(Stream theFrom, long length, Stream theTo, ref FError error)
        {
            byte[] buf = new byte[BUFSIZE];
            long total = 0;
            try
            {
                while (total < length)
                {
                    long left = length - total;
                    // Each read takes at most 64 KiB: copying 150000 bytes reads 65536, 65536 and
                    // then 18928.
                    if (left > BUFSIZE) { left = BUFSIZE; }
                    int count = theFrom.Read(buf, 0, (int)left);
                    if (count <= 0)
                    {
                        log.Debug("Stream.Read returned " + count + " from " + theFrom);
                        error = new FError(GetErrorDomain(), -4, "failed to read " + length + " bytes from stream (received " + total + ")");
                        return false;
                    }
                    // Only the count actually read is written, so a short read never copies stale
                    // bytes from the buffer.
                    theTo.Write(buf, 0, count);
                    total += count;
                }
                theTo.Flush();
            }
            catch (Exception e)
            {
                log.Debug("exception in CopyFromStreamToStream: " + e.Message + "; " + e.StackTrace);
                error = new FError(GetErrorDomain(), -1, e.Message);
                // GetHRForException gives the exception's HRESULT, which is compared against the
                // sharing and lock violation codes to report them as error -30 in place of the
                // generic one.
                uint hr = (uint)Marshal.GetHRForException(e);
                if (hr == HRESULT.ERROR_SHARING_VIOLATION || hr == HRESULT.ERROR_LOCK_VIOLATION)
                {
                    error = new FError("FileManagerErrorDomain", -30, "Error reading stream: " + e.Message);
                }
                return false;
            }
            return true;
        }

        public static bool CopyFromStreamToStream(Stream theFrom, Stream theTo, ref FError error)
        {
            byte[] buf = new byte[BUFSIZE];
            try
            {
                int count;
                do
                {
                    // With no length given, the copy runs until Read returns zero at end of
                    // stream.
                    count = theFrom.Read(buf, 0, BUFSIZE);
                    if (count < 0)
                    {
                        log.Debug("Stream.Read returned " + count + " from " + theFrom);
                        error = new FError(GetErrorDomain(), -1, "failed to read bytes from stream");
                        return false;
                    }
                    else if (count > 0)
                    {
                        theTo.Write(buf, 0, count);
                    }
                } while (count != 0);
                theTo.Flush();
            }
            catch (Exception e)
            {
                log.Debug("exception in CopyFromStreamToStream: " + e.Message + "; " + e.StackTrace);
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }
    }
}
