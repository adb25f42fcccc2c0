/*
 * Writes and reads 32- and 64-bit unsigned integers as fixed-size big-endian byte sequences, most
 * significant byte first, on any Stream. The ref-FError methods report stream exceptions with code
 * -1 and short input with ERROR_EOF; the MemoryStream overloads throw instead. DateIO uses the
 * 64-bit pair for its timestamps.
 */
using System;

using System.IO;

namespace Selrinor
{
    public class IntegerIO
    {
        public static string GetErrorDomain()
        {
            return "IntegerIOErrorDomain";
        }
        /// <summary>
        /// Throwing wrapper around the FError overload below.
        /// </summary>
        public static void WriteUInt32(uint i, MemoryStream stream)
        {
            FError error = null;
            if (!WriteUInt32(i, stream, ref error))
            {
                throw new Exception("error writing to memory stream: " + error);
            }
        }
        public static bool WriteUInt32(uint i, Stream stream, ref FError error)
        {
            byte[] bytes = new byte[4];
            // Example: 0x01020304 is written as the bytes 01 02 03 04.
            bytes[0] = (byte)((i >> 24) & 0xFF);
            bytes[1] = (byte)((i >> 16) & 0xFF);
            bytes[2] = (byte)((i >> 8) & 0xFF);
            bytes[3] = (byte)(i & 0xFF);

            try
            {
                stream.Write(bytes, 0, 4);
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }
            return true;

        }
        public static void WriteUInt64(ulong i, MemoryStream stream)
        {
            FError error = null;
            if (!WriteUInt64(i, stream, ref error))
            {
                throw new Exception("error writing to memory stream: " + error);
            }
        }
        public static bool WriteUInt64(ulong i, Stream stream, ref FError error)
        {
            byte[] bytes = new byte[8];
            // Same layout widened to 8 bytes: 0x0102030405060708 becomes 01 02 03 04 05 06 07 08.
            bytes[0] = (byte)((i >> 56) & 0xFF);
            bytes[1] = (byte)((i >> 48) & 0xFF);
            bytes[2] = (byte)((i >> 40) & 0xFF);
            bytes[3] = (byte)((i >> 32) & 0xFF);
            bytes[4] = (byte)((i >> 24) & 0xFF);
            bytes[5] = (byte)((i >> 16) & 0xFF);
            bytes[6] = (byte)((i >> 8) & 0xFF);
            bytes[7] = (byte)(i & 0xFF);

            try
            {
                stream.Write(bytes, 0, 8);
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }
            return true;

        }
        public static bool ReadUInt32(ref uint value, Stream stream, ref FError error)
        {
            try
            {
                byte[] buf = new byte[4];
                int totalBytesRead = 0;
                // Stream.Read may return fewer bytes than asked, so reading repeats into the rest
                // of the buffer until all 4 have arrived; a return of 0 before that means end of
                // stream.
                while (totalBytesRead < 4)
                {
                    int bytesRead = stream.Read(buf, totalBytesRead, 4 - totalBytesRead);
                    if (bytesRead <= 0)
                    {
                        // The message records how many bytes did arrive, for example "EOF after
                        // receiving 2 of 4 bytes".
                        error = new FError(GetErrorDomain(), FError.ERROR_EOF, "EOF after receiving " + totalBytesRead + " of 4 bytes");
                        return false;
                    }
                    totalBytesRead += bytesRead;
                }
                // Each byte occupies its own bit range, so adding the shifted parts equals OR-ing
                // them; bytes 01 02 03 04 give 0x01020304.
                value = ((uint)buf[0] << 24) +
                    ((uint)buf[1] << 16) +
                    ((uint)buf[2] << 8) +
                    ((uint)buf[3]);
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return false;
            }
            return true;

        }
        /// <summary>
        /// Same loop and error rules as ReadUInt32, over 8 bytes.
        /// </summary>
        public static bool ReadUInt64(ref ulong value, Stream stream, ref FError error)
        {
            try
            {
                byte[] buf = new byte[8];
                int totalBytesRead = 0;
                while (totalBytesRead < 8)
                {
                    int bytesRead = stream.Read(buf, totalBytesRead, 8 - totalBytesRead);
                    if (bytesRead <= 0)
                    {
                        error = new FError(GetErrorDomain(), FError.ERROR_EOF, "EOF after receiving " + totalBytesRead + " of 8 bytes");
                        return false;
                    }
                    totalBytesRead += bytesRead;
                }
                // Each byte is cast to ulong before shifting, so shifts of 32 and more keep their
                // bits; bytes 00 00 00 01 00 00 00 00 give 0x100000000.
                value = ((ulong)buf[0] << 56) +
                    ((ulong)buf[1] << 48) +
                    ((ulong)buf[2] << 40) +
                    ((ulong)buf[3] << 32) +
                    ((ulong)buf[4] << 24) +
                    ((ulong)buf[5] << 16) +
                    ((ulong)buf[6] << 8) +
                    ((ulong)buf[7]);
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
