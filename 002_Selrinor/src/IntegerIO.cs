/*
 * Writes and reads unsigned 32- and 64-bit integers as fixed-size big-endian byte sequences on a
 * stream. The bool methods report failure through an FError in this class's domain: -1 for an
 * exception from the stream and -4 when a read runs out of bytes. The MemoryStream overloads call
 * the same writers but throw instead of returning false.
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

        public static void WriteUInt32(uint i, MemoryStream stream)
        {
            FError err = null;
            if (!WriteUInt32(i, stream, ref err)) {
                throw new Exception("error writing to memory stream: " + err);
            }
        }

        public static bool WriteUInt32(uint i, Stream stream, ref FError error)
        {
            byte[] b = new byte[4];
            // Most significant byte first: 0x01020304 becomes the bytes 01 02 03 04.
            b[0] = (byte)((i >> 24) & 0xFF);
            b[1] = (byte)((i >> 16) & 0xFF);
            b[2] = (byte)((i >> 8) & 0xFF);
            b[3] = (byte)(i & 0xFF);
            try
            {
                stream.Write(b, 0, 4);
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

        public static void WriteUInt64(ulong i, MemoryStream stream)
        {
            FError err = null;
            if (!WriteUInt64(i, stream, ref err))
            {
                throw new Exception("error writing to memory stream: " + err);
            }
        }

        public static bool WriteUInt64(ulong i, Stream stream, ref FError error)
        {
            byte[] b = new byte[8];
            // Same big-endian order over eight bytes: 0x0102030405060708 becomes 01 02 03 04 05 06
            // 07 08.
            b[0] = (byte)((i >> 56) & 0xFF);
            b[1] = (byte)((i >> 48) & 0xFF);
            b[2] = (byte)((i >> 40) & 0xFF);
            b[3] = (byte)((i >> 32) & 0xFF);
            b[4] = (byte)((i >> 24) & 0xFF);
            b[5] = (byte)((i >> 16) & 0xFF);
            b[6] = (byte)((i >> 8) & 0xFF);
            b[7] = (byte)(i & 0xFF);
            try
            {
                stream.Write(b, 0, 8);
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

        public static bool ReadUInt32(ref uint value, Stream stream, ref FError error)
        {
            try
            {
                byte[] buf = new byte[4];
                int total = 0;
                // Stream.Read may return fewer bytes than asked, so the loop keeps reading into
                // the rest of the buffer until all four arrive.
                while (total < 4) {
                    int count = stream.Read(buf, total, 4 - total);
                    // A return of zero means the stream ended; the error records how many of the
                    // four bytes did arrive, and value is left unchanged.
                    if (count <= 0) {
                        error = new FError(GetErrorDomain(), -4, "EOF after receiving " + total + " of 4 bytes");
                        return false;
                    }
                    total += count;
                }
                // Rebuilds the value from big-endian bytes, so 01 02 03 04 gives 16909060; the
                // shifted bytes never overlap, so adding them is the same as or-ing them.
                value = (((uint)buf[0]) << 24)
                        + (((uint)buf[1]) << 16)
                        + (((uint)buf[2]) << 8)
                        + (((uint)buf[3]));
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }

        public static bool ReadUInt64(ref ulong value, Stream stream, ref FError error)
        {
            try
            {
                byte[] buf = new byte[8];
                int total = 0;
                // Reads until all eight bytes are in; a short stream fails with -4 as in
                // ReadUInt32.
                while (total < 8)
                {
                    int count = stream.Read(buf, total, 8 - total);
                    if (count <= 0)
                    {
                        error = new FError(GetErrorDomain(), -4, "EOF after receiving " + total + " of 8 bytes");
                        return false;
                    }
                    total += count;
                }
                value = (((ulong)buf[0]) << 56)
                        + (((ulong)buf[1]) << 48)
                        + (((ulong)buf[2]) << 40)
                        + (((ulong)buf[3]) << 32)
                        + (((ulong)buf[4]) << 24)
                        + (((ulong)buf[5]) << 16)
                        + (((ulong)buf[6]) << 8)
                        + (((ulong)buf[7]));
            }
            catch (Exception e)
            {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
            return true;
        }
    }
}
