/*
 * Writes and reads a nullable string as a presence flag written by BooleanIO, followed, when the
 * string is not null, by its UTF-8 byte count as an 8-byte big-endian integer and then the bytes.
 * Read reverses the same layout, so a null that was written comes back as null. The MemoryStream
 * overload of Write logs and throws on failure instead of returning false.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using log4net;

namespace Selrinor
{
    public class StringIO
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain()
        {
            return "StringIOErrorDomain";
        }

        public static void Write(string s, MemoryStream stream)
        {
            FError err = null;
            if (!Write(s, stream, ref err))
            {
                log.Error("StringIO failed to write " + s.Length + "-character string to stream: " + err);
                throw new Exception("failed to write to memory stream: " + err);
            }
        }

        public static bool Write(string s, Stream stream, ref FError error)
        {
            if (!BooleanIO.Write(s != null, stream, ref error))
            {
                return false;
            }
            if (s != null)
            {
                // The length is in UTF-8 bytes, not characters: "hé" is two characters but three
                // bytes, so 3 is written.
                byte[] buf = UTF8Encoding.UTF8.GetBytes(s);
                if (!IntegerIO.WriteUInt64((ulong)buf.Length, stream, ref error))
                {
                    return false;
                }
                try
                {
                    stream.Write(buf, 0, buf.Length);
                }
                catch (Exception e)
                {
                    error = new FError(GetErrorDomain(), -1, e.Message);
                    return false;
                }
            }
            return true;
        }

        public static bool Read(ref string outString, Stream stream, ref FError error)
        {
            // outString stays null on every failure path and when the flag says null.
            outString = null;
            bool isNotNull = false;
            if (!BooleanIO.Read(ref isNotNull, stream, ref error))
            {
                return false;
            }
            if (isNotNull)
            {
                ulong length = 0;
                if (!IntegerIO.ReadUInt64(ref length, stream, ref error))
                {
                    return false;
                }
                // Lengths above 2^31 are refused with error -28 before any bytes are copied.
                if (length > (1UL << 31))
                {
                    error = new FError(GetErrorDomain(), -28, "absurd string length " + length + " in StringIO.Read");
                    return false;
                }
                using (MemoryStream sink = new MemoryStream())
                {
                    // A short stream fails here with the Streams error, which is -4 when bytes run
                    // out.
                    if (!Streams.CopyFromStreamToStream(stream, (long)length, sink, ref error))
                    {
                        return false;
                    }
                    outString = UTF8Encoding.UTF8.GetString(sink.ToArray());
                }
            }
            return true;
        }
    }
}
