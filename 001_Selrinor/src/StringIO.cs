/*
 * Serializes strings to and from a stream as a presence flag, a 64-bit byte length and UTF-8
 * bytes, in that order, so Read expects exactly what Write produced. The flag lets null round-trip
 * as null, distinct from an empty string. BooleanIO and IntegerIO encode the flag and the length,
 * and Read pulls the body through Streams.CopyFromStreamToStream. A MemoryStream overload of Write
 * turns failure into a thrown Exception.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

namespace Selrinor
{
    public class StringIO
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain() { return "StringIOErrorDomain"; }

        // Throws an exception if the full number of bytes could not be written.
        public static void Write(string s, MemoryStream stream)
        {
            // Wraps the FError version of Write. If error was left unset, the message ends without
            // details.
            FError error = null;
            if (!Write(s, stream, ref error))
            {
                log.Error("StringIO failed to write " + s.Length.ToString() + "-character string to stream: " + error?.ToString());
                throw new Exception("failed to write to memory stream: " + error?.ToString());
            }
        }

        // if s is null, this writes the "nil" marker to the stream.
        public static bool Write(string s, Stream stream, ref FError error)
        {
            // A null string writes only the false flag, with no length or bytes.
            if (!BooleanIO.Write(s != null, stream, ref error)) return false;
            if (s != null)
            {
                // The length written is the UTF-8 byte count, not s.Length; for example, "é"
                // writes a length of 2.
                byte[] bytes = Encoding.UTF8.GetBytes(s);
                if (!IntegerIO.WriteUInt64((ulong)bytes.Length, stream, ref error)) return false;

                try
                {
                    stream.Write(bytes, 0, bytes.Length);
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
            // outString is cleared first, so a failure or a null marker leaves it null.
            outString = null;
            bool isNotNull = false;
            if (!BooleanIO.Read(ref isNotNull, stream, ref error)) return false;
            if (isNotNull)
            {
                ulong length = 0;
                if (!IntegerIO.ReadUInt64(ref length, stream, ref error)) return false;
                // Lengths up to exactly 2147483648 pass. Anything larger fails with
                // ERROR_ABSURD_STRING_LENGTH before any body bytes are read.
                if (length > 2147483648)
                {
                    // Complain for 2G strings (at this time there's no reason for strings that big)
                    error = new FError(GetErrorDomain(), FError.ERROR_ABSURD_STRING_LENGTH, "absurd string length " + length.ToString() + " in StringIO.Read");
                    return false;
                }

                using (MemoryStream ms = new MemoryStream())
                {
                    // Reads exactly length bytes. A stream that ends early fails with ERROR_EOF
                    // from Streams, and the bytes already consumed are not put back.
                    if (!Streams.CopyFromStreamToStream(stream, "StringIO", (long)length, ms, "memory stream", ref error))
                    {
                        log.Error("StringIO error reading " + length.ToString() + " bytes from stream: " + error?.ToString());
                        return false;
                    }
                    outString = Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            return true;
        }
    }
}
