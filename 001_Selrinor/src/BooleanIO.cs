/*
 * Encodes a bool as one byte on a stream and decodes it back. The FError overloads report failures
 * through an FError with this class's domain, while the MemoryStream overload of Write throws
 * instead.
 */
using System;

using System.IO;

namespace Selrinor
{
    public class BooleanIO
    {
        public static string GetErrorDomain()
        {
            return "BooleanIOErrorDomain";
        }
        /// <summary>
        /// Throwing wrapper for callers that treat a write failure as exceptional; it delegates to
        /// the FError overload below.
        /// </summary>
        public static void Write(bool b, MemoryStream stream)
        {
            FError error = null;
            if (!Write(b, stream, ref error))
            {
                throw new Exception("error writing bool to memory stream: " + error);
            }
        }
        public static bool Write(bool b, Stream stream, ref FError error)
        {
            byte[] bytes = new byte[1];
            bytes[0] = (byte)(b == true ? 1 : 0);

            try
            {
                stream.Write(bytes, 0, 1);
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }
            return true;
        }
        public static bool Read(ref bool value, Stream stream, ref FError error)
        {
            try
            {
                byte[] buf = new byte[1];
                // Read returns 0 only at end of stream, which becomes ERROR_EOF; any other
                // exception becomes code -1.
                if (stream.Read(buf, 0, 1) < 1)
                {
                    error = new FError(GetErrorDomain(), FError.ERROR_EOF, "EOF trying to read 1 byte");
                    return false;
                }

                // Any nonzero byte reads as true, so the 1 written by Write and a 255 from
                // elsewhere both give true.
                value = (buf[0] > 0);
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }
            return true;
        }
    }
}
