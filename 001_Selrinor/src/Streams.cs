/*
 * Stream utilities: exact-length reads, bounded and unbounded stream-to-stream copies through a 64
 * KB buffer, LZ4 block compression with a 4-byte big-endian size header, and gzip compression
 * between memory streams. Most methods catch exceptions and report failure as a false or null
 * return plus an FError. The copy overloads chain down to two loops, one bounded by a byte count
 * and one that runs to end of stream; the gzip helpers reuse the unbounded loop. The LZ4 pair
 * depends on SetLengthAndPositionToZero to empty the output and on GetBuffer access to the source.
 */
using LZ4;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Selrinor
{

  public static class Streams
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static string GetErrorDomain()
        {
            return "StreamsErrorDomain";
        }

        /// <summary>
        /// Chunk size for the copy loops; each copy call allocates one buffer of this size.
        /// </summary>
        private const int BUFSIZE = 65536;

        /// <summary>
        /// Only an initial capacity hint, used for instance by Bytes.LZ4Inflate; streams created
        /// with it still grow past it.
        /// </summary>
        public static int STANDARD_LOH_BUFFER_SIZE { get { return 50200000; } } // ~50 MB

        
        /// <summary>
        /// Loops because Stream.Read may return fewer bytes than requested. A read of 0 before
        /// length bytes arrive means end of stream and yields ERROR_EOF with the count received;
        /// for example, asking for 10 bytes from a stream holding 6 reports "received 6".
        /// </summary>
        public static byte[] ReadExactly(Stream theFrom, int length, ref FError error)
        {
            byte[] buf = new byte[length];
            int totalBytesRead = 0;
            try
            {
                // A length of 0 skips the loop and returns an empty array without reading.
                while (totalBytesRead < length)
                {
                    int countToRead = length - totalBytesRead;
                    int bytesRead = theFrom.Read(buf, totalBytesRead, countToRead);
                    if (bytesRead <= 0)
                    {
                        log.Debug("Stream.Read returned " + bytesRead.ToString() + " from " + theFrom);
                        // Position and Length throw on streams that cannot seek, so this
                        // diagnostic logging is guarded separately and cannot replace the EOF
                        // error.
                        try
                        {
                            log.Debug("ReadExactly: stream position=" + theFrom.Position.ToString() + ",length=" + theFrom.Length.ToString());
                        }
                        catch (Exception exception2)
                        {
                            log.Debug(exception2.ToString());
                        }
                        error = new FError(GetErrorDomain(), FError.ERROR_EOF, "failed to read " + length.ToString() + " bytes from stream (received " + totalBytesRead.ToString() + ")");
                        return null;
                    }
                    totalBytesRead += bytesRead;
                }
                return buf;
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                // Any exception thrown by Read becomes a generic error with code -1.
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }


        /// <summary>
        /// These convenience overloads supply generic stream descriptions for the error messages.
        /// </summary>
        public static bool CopyFromStreamToStream(Stream theFrom, long offset, long length, Stream theTo, ref FError error)
        {
            return CopyFromStreamToStream(theFrom, "input stream", offset, length, theTo, "output stream", ref error);
        }
        public static bool CopyFromStreamToStream(Stream theFrom, long length, Stream theTo, ref FError error)
        {
            return CopyFromStreamToStream(theFrom, "input stream", length, theTo, "output stream", ref error);
        }

        public static bool CopyFromStreamToStream(Stream theFrom, string theFromStreamDescription, long offset, long length, System.IO.Stream theTo, string theToStreamDescription, ref FError error)
        {
            // The seek happens outside the copy's try block, so a stream that cannot seek throws
            // here instead of returning false.
            theFrom.Position = offset;
            return CopyFromStreamToStream(theFrom, theFromStreamDescription, length, theTo, theToStreamDescription, ref error);
        }


        public static bool CopyFromStreamToStream(System.IO.Stream theFrom, string theFromStreamDescription, long length, System.IO.Stream theTo, string theToStreamDescription, ref FError error)
        {
            byte[] buf = new byte[BUFSIZE];
            long totalBytesRead = 0;
            try
            {
                // Each pass asks for at most BUFSIZE bytes; for example, a length of 150,000 reads
                // 65,536, then 65,536, then 18,928 when each read is full. The cap also keeps the
                // int cast in range.
                while (totalBytesRead < length)
                {
                    long countToRead = length - totalBytesRead;
                    if (countToRead > BUFSIZE) countToRead = BUFSIZE;
                    int bytesRead = theFrom.Read(buf, 0, (int)countToRead);
                    // Reaching end of stream before length bytes counts as failure. Bytes already
                    // written to theTo stay there.
                    if (bytesRead <= 0)
                    {
                        log.Debug("Stream.Read returned " + bytesRead.ToString() + " from " + theFrom);
                        error = new FError(GetErrorDomain(), FError.ERROR_EOF, "failed to read " + length.ToString() + " bytes from stream '" + theFromStreamDescription + "' (received " + totalBytesRead.ToString() + ")");
                        return false;
                    }

                    theTo.Write(buf, 0, bytesRead);
                    totalBytesRead += bytesRead;
                }
                // Flush runs only once the full length has been copied.
                theTo.Flush();
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, "Failed to copy " + theFromStreamDescription + " to " + theToStreamDescription + ": " + e.Message);

                // Special-case for locks and sharing violations.

                uint hResult = (uint)Marshal.GetHRForException(e);
                // Marshal.GetHRForException maps the exception to an HRESULT. A sharing or lock
                // violation replaces the generic error with a FileManagerErrorDomain error, code
                // -130.
                if (hResult == HRESULT.ERROR_SHARING_VIOLATION ||
                    hResult == HRESULT.ERROR_LOCK_VIOLATION)
                {
                    error = new FError("FileManagerErrorDomain", -130, "Error reading stream: " + e.Message);
                }
                return false;
            }
            return true;
        }



        /// <summary>
        /// Copies until Read returns 0, so theFrom has to reach end of stream. An empty source
        /// copies nothing and still succeeds. Bytes are written at theTo's current position.
        /// </summary>
        public static bool CopyFromStreamToStream(Stream theFrom, string fromStreamDescription, Stream theTo, string toStreamDescription, ref FError error)
        {
            byte[] buf = new byte[BUFSIZE];
            try
            {
                long total = 0;
                int bytesRead;
                do
                {
                    bytesRead = theFrom.Read(buf, 0, BUFSIZE);
                    if (bytesRead < 0)
                    {
                        log.Debug("Stream.Read returned " + bytesRead.ToString() + " from " + theFrom);
                        error = new FError(GetErrorDomain(), -1, "failed to read bytes from stream " + fromStreamDescription);
                        return false;
                    }
                    if (bytesRead > 0)
                    {
                        theTo.Write(buf, 0, bytesRead);
                        total += bytesRead;
                    }
                } while (bytesRead != 0);
                theTo.Flush();
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, "error copying stream " + fromStreamDescription + " to " + toStreamDescription + ": " + e.Message);
                return false;
            }
            return true;
        }


        
        public static bool LZ4Deflate(MemoryStream theFrom, MemoryStream theTo, ref FError error)
        {
            // Sizes above Int32.MaxValue are rejected because both the header and the encoder's
            // length argument are 32-bit.
            if (theFrom.Length > Int32.MaxValue)
            {
                error = new FError(GetErrorDomain(), -1, "LZ4Deflate: source is too large");
                return false;
            }

            try
            {
                // A 4-byte header stores the uncompressed size; on decompress we read the first 4 bytes for that size.
                long uncompressedSize = theFrom.Length;
                byte[] b = new byte[4];
                // The size is stored big-endian; for example, 70,000 (0x00011170) becomes the
                // bytes 00 01 11 70.
                b[0] = (byte)((uncompressedSize >> 24) & 0xFF);
                b[1] = (byte)((uncompressedSize >> 16) & 0xFF);
                b[2] = (byte)((uncompressedSize >> 8) & 0xFF);
                b[3] = (byte)(uncompressedSize & 0xFF);

                // Emptying theTo first discards any earlier contents and puts the header at offset
                // 0.
                theTo.SetLengthAndPositionToZero();
                theTo.Write(b, 0, 4); // write header for uncompressed size
                // GetBuffer exposes the source's backing array, so theFrom needs a publicly
                // visible buffer, or the call throws and the catch reports it. Encoding starts at
                // offset 0 whatever theFrom.Position is.
                byte[] encoded = LZ4Codec.Encode(theFrom.GetBuffer(), 0, (int)theFrom.Length);

                theTo.Write(encoded, 0, encoded.Length);
                return true;

            }
            catch (System.Exception e)
            {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, "LZ4Deflate: " + e.Message);
                return false;
            }
        }


        



        public static bool LZ4Inflate(MemoryStream theFrom, MemoryStream theTo, ref FError error)
        {
            try
            {
                // Reads from the start whatever the caller's position was.
                theFrom.Position = 0;
                byte[] b = new byte[4];
                int len = theFrom.Read(b, 0, 4);
                // Fewer than 4 bytes means there is no complete size header.
                if (len != 4)
                {
                    error = new FError(GetErrorDomain(), -1, "failed to read 4-byte size from compressed buffer");
                    return false;
                }

                // theTo is cleared before the content is checked, so any later failure leaves it
                // empty.
                theTo.SetLengthAndPositionToZero();
                // Rebuilds the big-endian size. A first byte of 0x80 or more makes the value
                // negative, and the range check below rejects it.
                int inflatedSize = (b[0] << 24) + (b[1] << 16) + (b[2] << 8) + b[3];
                // A zero size gives empty output without decoding, which matches what LZ4Deflate
                // writes for an empty source.
                if (inflatedSize == 0)
                {
                    log.Debug("LZ4Inflate: original size is 0, so returning 0");
                    return true;
                }

                // An LZ4 block expands by at most a factor of 255, which bounds the size the header can describe.
                long compressedSize = theFrom.Length - 4;
                // For example, 10 compressed bytes allow a declared size of at most 2,550.
                if (inflatedSize < 0 || inflatedSize > compressedSize * 255L)
                {
                    error = new FError(GetErrorDomain(), -1, "invalid original size " + inflatedSize.ToString() + " for " + compressedSize.ToString() + " compressed bytes");
                    return false;
                }

                // Decodes the bytes after the 4-byte header, again through GetBuffer, and asks for
                // exactly the declared size.
                byte[] decoded = LZ4Codec.Decode(theFrom.GetBuffer(), 4, (int)theFrom.Length - 4, inflatedSize);
                // A mismatch means the header disagrees with the compressed data.
                if (decoded.Length != inflatedSize)
                {
                    error = new FError(GetErrorDomain(), -1, "decoded size does not match original size");
                    return false;
                }

                // Output is written only after every check has passed.
                theTo.Write(decoded, 0, decoded.Length);
                return true;
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, "LZ4Inflate: " + e.Message);
                return false;
            }
        }



        public static bool GzipInflate(MemoryStream theFrom, string fromStreamDescription, MemoryStream theTo, string toStreamDescription, ref FError error)
        {
            try
            {
                // Rewinds the source so the whole buffer is decompressed.
                theFrom.Position = 0;
                using (NonDisposableMemoryStream ms = new NonDisposableMemoryStream(theFrom))
                {
                    // leaveOpen is true, so disposing the GZipStream leaves the wrapped stream
                    // open.
                    using (GZipStream zipStream = new GZipStream(ms, CompressionMode.Decompress, true))
                    {
                        // Decompressed bytes go to theTo at its current position. Unlike the LZ4
                        // methods, theTo is not cleared first.
                        if (!CopyFromStreamToStream(zipStream, "gzipped " + fromStreamDescription, theTo, "gunzipped " + toStreamDescription, ref error)) return false;
                        zipStream.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, "GzipInflate: " + e.Message);
                return false;
            }

            return true;
        }

        public static bool GzipDeflate(MemoryStream theFrom, string fromStreamDescription, MemoryStream theTo, string toStreamDescription, ref FError error)
        {
            try
            {
                theFrom.Position = 0;
                // Here the wrapper goes around the destination, because compressed output flows
                // into theTo.
                using (NonDisposableMemoryStream ms = new NonDisposableMemoryStream(theTo))
                {
                    using (GZipStream zipStream = new GZipStream(ms, CompressionMode.Compress, true))
                    {
                        // Compressed bytes are appended at theTo's current position; the source is
                        // rewound just above.
                        if (!CopyFromStreamToStream(theFrom, "gunzipped " + fromStreamDescription, zipStream, "gzipped " + toStreamDescription, ref error)) return false;
                        // Disposing the GZipStream at the end of this using block writes the
                        // remaining compressed data and the gzip footer, so theTo is complete only
                        // after the block exits.
                        zipStream.Flush();
                    }
                }
            }
            catch (Exception e)
            {                
                log.Debug(e.ToString());
                error = new FError(GetErrorDomain(), -1, "GzipDeflate: " + e.Message);
                return false;
            }

            return true;
        }

        // check starting 4 bytes of MemoryStream for "ARQO"        
        public static bool ContainsARQOHeader(this System.IO.MemoryStream stream)
        {
            // A stream shorter than four bytes cannot hold the header and is rejected without
            // reading.
            if (stream.Length < 4) return false;
            byte[] b = new byte[4];
            // Moves Position to 0 and leaves it after the fourth byte, so a caller that reads next
            // has to reposition.
            stream.Position = 0;
            stream.Read(b, 0, 4);
            return Bytes.ContainsARQOHeader(b);
        }


      /// <summary>
      /// Empties the stream while keeping its capacity; the LZ4 methods call this before writing
      /// their output.
      /// </summary>
      public static void SetLengthAndPositionToZero(this System.IO.MemoryStream theStream)
      {
        theStream.SetLength(0);
        theStream.Position = 0;
      }
    }
 }
