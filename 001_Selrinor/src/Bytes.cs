/*
 * Byte-array helpers: Base64 encoding, cryptographic random bytes, whole-buffer LZ4 inflation
 * delegated to Streams, and checks on a buffer's first bytes and its contents. Methods taking an
 * FError report failure through it and a null or false return.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography; 


namespace Selrinor
{
    public class Bytes
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain() { return "BytesErrorDomain"; }

        // Base64-encode the bytes.
        public static string EncodeBase64(byte[] data)
        {
            return Convert.ToBase64String(data);
        }

        // Create a random byte array, securely.
        public static byte[] CreateRandomByteArray(int len)
        {
            // A length of 0 gives an empty array; a negative length throws.
            byte[] bytes = new byte[len];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return bytes;
        }


        public static byte[] LZ4Inflate(byte[] theData, ref FError error)
        {
            // The stream is opened with publiclyVisible true because Streams.LZ4Inflate reads the
            // source through GetBuffer, which would otherwise throw.
            using (MemoryStream inputStream = new MemoryStream(theData, 0, theData.Length, false, true))
            {
                // Preallocates STANDARD_LOH_BUFFER_SIZE bytes of capacity; ToArray then copies out
                // only the bytes actually written.
                using (MemoryStream outputStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE))
                {
                    // A null return means Streams.LZ4Inflate has already set error.
                    if (!Streams.LZ4Inflate(inputStream, outputStream, ref error)) return null;
                    return outputStream.ToArray();
                }
            }
        }

   

        /// <summary>
        /// Any exception, such as data being null or shorter than four bytes, is caught and counts
        /// as no header. Invalid UTF-8 decodes to replacement characters and so cannot match.
        /// </summary>
        public static bool ContainsARQOHeader(byte[] data)
        {            
            try
            {                
                // Matches when the first four bytes decode to exactly those four characters.
                return System.Text.Encoding.UTF8.GetString(data, 0, 4).Equals("ARQO");
            }
            catch (Exception e)
            {
                log.Debug("exception reading first 4 bytes: "+e.Message);
                return false;
            }
        }

        /// <summary>
        /// Returns true as soon as it finds a non-zero byte. An empty array, or one of all zero
        /// bytes, returns false and sets error; for example {0,0,0} gives "3-byte array contains
        /// all nulls".
        /// </summary>
        public static bool ByteArrayContainsNullsOrEmpty(byte[] data, ref FError error)
        {
            if (data.Length == 0)
            {
                error = new FError(GetErrorDomain(), -1, "0-length byte array");
                return false;
            }
            for (int i = 0; i < data.Length; i++)
            {
                if (data[i] != 0x0) return true;
            }
            error = new FError(GetErrorDomain(), -1, data.Length.ToString() + "-byte array contains all nulls");
            return false;
        }
    }
}
