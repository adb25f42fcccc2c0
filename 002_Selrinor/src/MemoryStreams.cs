/*
 * Compresses and decompresses byte ranges of MemoryStreams into a caller-supplied output
 * MemoryStream, using gzip from System.IO.Compression, LZ4 through a native library, or a plain
 * copy. CompressIntoBuffer and UncompressAllBytesIntoBuffer are extension methods that pick the
 * codec from the BlobKey compression type and turn thrown exceptions into an FError. The LZ4 paths
 * copy the input into unmanaged memory and call the native library that matches the process
 * bitness. They then copy the native result back in 64 KiB chunks and release it with the
 * library's own free function. Failures are reported by returning false and filling the ref error.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using log4net;

namespace Selrinor
{
    public static class MemoryStreams
    {
        /// <summary>
        /// P/Invoke bindings for the 32-bit native LZ4 library, chosen by the callers whenever
        /// IntPtr.Size is not 8.
        /// </summary>
        class SelrinorLZ4_32
        {
            [DllImport("x86\\SelrinorLZ4.dll", CallingConvention = CallingConvention.Cdecl)]
	        public static extern int SelrinorLZ4Deflate(IntPtr input, int size, out IntPtr output);
            [DllImport("x86\\SelrinorLZ4.dll", CallingConvention = CallingConvention.Cdecl)]
	        public static extern int SelrinorLZ4Inflate(IntPtr input, int size, out IntPtr output);
            [DllImport("x86\\SelrinorLZ4.dll", CallingConvention = CallingConvention.Cdecl)]
	        public static extern void SelrinorLZ4Free(IntPtr buf);
        }
        /// <summary>
        /// The same entry points loaded from the x64 folder. Deflate and Inflate return a byte
        /// count, or a negative value on failure, and hand back a native buffer through output that
        /// callers release with SelrinorLZ4Free.
        /// </summary>
        class SelrinorLZ4_64
        {
            [DllImport("x64\\SelrinorLZ4.dll", CallingConvention = CallingConvention.Cdecl)]
	        public static extern int SelrinorLZ4Deflate(IntPtr input, int size, out IntPtr output);
            [DllImport("x64\\SelrinorLZ4.dll", CallingConvention = CallingConvention.Cdecl)]
	        public static extern int SelrinorLZ4Inflate(IntPtr input, int size, out IntPtr output);
            [DllImport("x64\\SelrinorLZ4.dll", CallingConvention = CallingConvention.Cdecl)]
	        public static extern void SelrinorLZ4Free(IntPtr buf);
        }
        /// <summary>
        /// Chunk size, 64 KiB, for copying native output into a managed stream.
        /// </summary>
        private const int BUFSIZE = 65536;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain()
        {
            return "MemoryStreamsErrorDomain";
        }

        /// <summary>
        /// Writes length bytes of stream, starting at offset, into theOutBuffer with the chosen
        /// compression. A length of zero or less returns true without touching theOutBuffer; an
        /// unknown type or any thrown exception returns false with error set.
        /// </summary>
        public static bool CompressIntoBuffer(this MemoryStream stream, long offset, long length, BlobKey.BlobKeyCompressionType compressionType, MemoryStream theOutBuffer, ref FError error)
        {
            try {
                if (length > 0) {
                    if (compressionType == BlobKey.BlobKeyCompressionType.BlobKeyCompressionGzip) {
                        if (!GzipDeflateIntoBuffer(stream, offset, length, theOutBuffer, ref error)) {
                            return false;
                        }
                    } else if (compressionType == BlobKey.BlobKeyCompressionType.BlobKeyCompressionLZ4) {
                        if (!LZ4DeflateIntoBuffer(stream, offset, length, theOutBuffer, ref error)) {
                            return false;
                        }
                    } else if (compressionType == BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone) {
                        if (!Streams.CopyFromStreamToStream(stream, offset, length, theOutBuffer, ref error)) {
                            return false;
                        }
                    } else {
                        error = new FError(GetErrorDomain(), -1, "unknown compression type");
                        return false;
                    }
                }
                return true;
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
        }

        /// <summary>
        /// Decompresses all of stream into theOutBuffer. An empty stream returns true and leaves
        /// theOutBuffer unchanged.
        /// </summary>
        public static bool UncompressAllBytesIntoBuffer(this MemoryStream stream, BlobKey.BlobKeyCompressionType compressionType, MemoryStream theOutBuffer, ref FError error)
        {
            try {
                if (stream.Length > 0) {
                    if (compressionType == BlobKey.BlobKeyCompressionType.BlobKeyCompressionGzip) {
                        if (!GzipInflateIntoBuffer(stream, theOutBuffer, ref error)) {
                            return false;
                        }
                    } else if (compressionType == BlobKey.BlobKeyCompressionType.BlobKeyCompressionLZ4) {
                        if (!LZ4InflateIntoBuffer(stream, 0, stream.Length, theOutBuffer, ref error)) {
                            return false;
                        }
                    } else if (compressionType == BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone) {
                        if (!Streams.CopyFromStreamToStream(stream, 0, stream.Length, theOutBuffer, ref error)) {
                            return false;
                        }
                    } else {
                        error = new FError(GetErrorDomain(), -1, "unknown compression type");
                        return false;
                    }
                }
                return true;
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return false;
            }
        }

        /// <summary>
        /// The compressed output is complete only once the GZipStream is disposed at the end of its
        /// using block, since disposal writes the final gzip data.
        /// </summary>
        public static bool GzipDeflateIntoBuffer(MemoryStream stream, long offset, long length, MemoryStream theOutBuffer, ref FError error)
        {
            using (NonDisposableMemoryStream ndStream = new NonDisposableMemoryStream(theOutBuffer)) {
                using (System.IO.Compression.GZipStream gzStream = new System.IO.Compression.GZipStream(ndStream, System.IO.Compression.CompressionMode.Compress)) {
                    // A failed copy returns false from inside both using blocks, and the blocks
                    // still dispose their streams.
                    if (!Streams.CopyFromStreamToStream(stream, offset, length, gzStream, ref error)) {
                        return false;
                    }
                    gzStream.Flush();
                }
            }
            return true;
        }
        public static bool GzipInflateIntoBuffer(MemoryStream stream, MemoryStream theOutBuffer, ref FError error)
        {
            // Rewinds so that decompression starts at the first byte of the gzip data, wherever
            // the caller left the position.
            stream.Position = 0;
            using (NonDisposableMemoryStream ndStream = new NonDisposableMemoryStream(stream)) {
                // Because leaveOpen is true, disposing the GZipStream does not dispose ndStream.
                using (System.IO.Compression.GZipStream gzStream = new System.IO.Compression.GZipStream(ndStream, System.IO.Compression.CompressionMode.Decompress, true)) {
                    if (!Streams.CopyFromStreamToStream(gzStream, theOutBuffer, ref error)) {
                        return false;
                    }
                    gzStream.Flush();
                }
            }
            return true;
        }
        /// <summary>
        /// Compresses a slice of stream's backing buffer with native LZ4 and replaces
        /// theOutBuffer's contents with the result.
        /// </summary>
        public static bool LZ4DeflateIntoBuffer(MemoryStream stream, long offset, long length, MemoryStream theOutBuffer, ref FError error)
        {
            // Marshal.AllocHGlobal and Marshal.Copy take int sizes and offsets, so larger values
            // are rejected before the casts below.
            if (offset > Int32.MaxValue) {
                error = new FError(GetErrorDomain(), -1, "offset is greater than max Int32");
                return false;
            }
            if (length > Int32.MaxValue) {
                error = new FError(GetErrorDomain(), -1, "length is greater than max Int32");
                return false;
            }

            IntPtr m = Marshal.AllocHGlobal((int)length);
            try {
                // GetBuffer exposes the whole backing array, so offset counts from the array's
                // start, not from stream.Position.
                Marshal.Copy(stream.GetBuffer(), (int)offset, m, (int)length);

                IntPtr dst = IntPtr.Zero;
                int size = 0;
                // IntPtr.Size is 8 in a 64-bit process, which selects the x64 library; the same
                // test chooses the matching free function below.
                if (IntPtr.Size == 8) {
                    size = MemoryStreams.SelrinorLZ4_64.SelrinorLZ4Deflate(m, (int)length, out dst);
                }
                else {
                    size = MemoryStreams.SelrinorLZ4_32.SelrinorLZ4Deflate(m, (int)length, out dst);
                }
                // A negative count means the native call failed; the outer finally still frees the
                // unmanaged input copy.
                if (size < 0) {
                    error = new FError(GetErrorDomain(), -1, "LZ4 deflate failed");
                    return false;
                }

                try {
                    CopyFromIntPtrToMemoryStream(dst, theOutBuffer, size);
                    theOutBuffer.SetLength(size);
                } catch (Exception e) {
                    error = new FError(GetErrorDomain(), -1, "LZ4 deflate failed: " + e.Message);
                    return false;
                } finally {
                    if (IntPtr.Size == 8) {
                        MemoryStreams.SelrinorLZ4_64.SelrinorLZ4Free(dst);
                    }
                    else {
                        MemoryStreams.SelrinorLZ4_32.SelrinorLZ4Free(dst);
                    }
                }
            } finally {
                Marshal.FreeHGlobal(m);
            }
            
            return true;
        }

        /// <summary>
        /// Decompresses length bytes of stream with native LZ4 and checks the result against a
        /// 4-byte original-size header read from the start of the stream.
        /// </summary>
        public static bool LZ4InflateIntoBuffer(MemoryStream stream, long offset, long length, MemoryStream theOutBuffer, ref FError error)
        {
            if (offset > Int32.MaxValue) {
                error = new FError(GetErrorDomain(), -1, "offset is greater than max Int32");
                return false;
            }
            if (length > Int32.MaxValue) {
                error = new FError(GetErrorDomain(), -1, "length is greater than max Int32");
                return false;
            }

            IntPtr m = Marshal.AllocHGlobal((int)stream.Length);
            try {
                stream.Position = 0;
                byte[] size_header = new byte[4];
                if (stream.Read(size_header, (int)offset, 4) < 4) {
                    error = new FError(GetErrorDomain(), -1, "LZ4 inflate: failed to read the 4-byte original size");
                    return false;
                }
                // The header is big-endian: the bytes 00 01 00 00 give 1 << 16 = 65536.
                long originalSize = ((long)size_header[0] << 24) + ((long)size_header[1] << 16) + ((long)size_header[2] << 8) + size_header[3];

                log.Debug("original size of LZ4-deflated buffer: " + originalSize + " bytes");
                // Sizes above one billion bytes are treated as corrupt and rejected before the
                // native call.
                if (originalSize > 1000000000) {
                    error = new FError(GetErrorDomain(), -1, "LZ4 inflate: invalid original size " + originalSize);
                    return false;
                }

                // Copies length bytes from offset of the backing array. With offset 0, as
                // UncompressAllBytesIntoBuffer passes, this range begins with the size header.
                Marshal.Copy(stream.GetBuffer(), (int)offset, m, (int)length);

                IntPtr dst = IntPtr.Zero;
                int size = 0;
                if (IntPtr.Size == 8) {
                    size = MemoryStreams.SelrinorLZ4_64.SelrinorLZ4Inflate(m, (int)length, out dst);
                } else {
                    size = MemoryStreams.SelrinorLZ4_32.SelrinorLZ4Inflate(m, (int)length, out dst);
                }
                if (size < 0) {
                    error = new FError(GetErrorDomain(), -1, "LZ4 inflate failed");
                    return false;
                }
                try {
                    // A count that differs from the header is reported as failure even though the
                    // native call succeeded; the finally below still frees dst.
                    if (originalSize != size) {
                        error = new FError(GetErrorDomain(), -1, "LZ4 inflate failed: expected " + originalSize + " bytes; got " + size + " bytes");
                        return false;
                    }
                    try {
                        CopyFromIntPtrToMemoryStream(dst, theOutBuffer, size);
                    } catch (Exception e) {
                        error = new FError(GetErrorDomain(), -1, "LZ4 inflate failed: " + e.Message);
                        return false;
                    }
                } finally {
                    if (IntPtr.Size == 8) {
                        MemoryStreams.SelrinorLZ4_64.SelrinorLZ4Free(dst);
                    }
                    else {
                        MemoryStreams.SelrinorLZ4_32.SelrinorLZ4Free(dst);
                    }
                }
            } catch (Exception e) {
                log.Debug("LZ4 deflate error: " + e.ToString());
                error = new FError(GetErrorDomain(), -1, "LZ4 inflate failed: " + e.Message);
                return false;
            } finally {
                Marshal.FreeHGlobal(m);
            }
            
            return true;
        }

        /// <summary>
        /// Replaces theOutBuffer's contents with length bytes read from ptr. Capacity is raised
        /// first so the chunked writes do not trigger repeated growth, and SetLength(0) discards
        /// the earlier contents.
        /// </summary>
        private static void CopyFromIntPtrToMemoryStream(IntPtr ptr, MemoryStream theOutBuffer, int length)
        {
            if (theOutBuffer.Capacity < length) {
                theOutBuffer.Capacity = length;
            }
            theOutBuffer.SetLength(0);

            int offset = 0;
            byte[] buf = new byte[BUFSIZE];
            // Copies in BUFSIZE chunks; for a length of 150000 the chunks are 65536, 65536 and
            // 18928.
            while (offset < length) {
                int toRead = length - offset;
                if (toRead > BUFSIZE) {
                    toRead = BUFSIZE;
                }
                // The pointer is advanced using 64-bit arithmetic, so the same code serves both
                // bitnesses.
                Marshal.Copy(new IntPtr((long)ptr + offset), buf, 0, toRead);
                theOutBuffer.Write(buf, 0, toRead);
                offset += toRead;
            }
        }
    }
}
