/*
 * Computes a two-level SHA-256 digest of a byte range of a seekable stream. The range is cut into
 * 4 MiB blocks, each block is hashed, and the concatenated block digests are hashed again to give
 * the 32-byte result.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor {
    public class DropboxHash {
        private static long FOUR_MEGABYTES = 4194304;

        public static byte[] ComputeHash(Stream stream, long offset, long length) {
            stream.Position = offset;
            using(MemoryStream hashesStream = new MemoryStream()) {
                stream.Position = offset;
                byte[] buf = new byte[FOUR_MEGABYTES];
                long bytesRead = 0;
                // Example: a length of 10,485,760 (10 MiB) gives blocks of 4, 4 and 2 MiB, so 96
                // bytes of block digests are hashed; a length of 0 hashes an empty stream.
                while (bytesRead < length) {
                    long len = length - bytesRead;
                    if (len > FOUR_MEGABYTES) {
                        len = FOUR_MEGABYTES;
                    }
                    int nRead = stream.Read(buf, 0, (int)len);
                    // A short read throws rather than hashing a partial block.
                    if (nRead != (int)len) {
                        throw new Exception("unexpected return value from stream.Read: expected " + len + " bytes but got " + nRead);
                    }
                    using(SHA256Managed sha256 = new SHA256Managed()) {
                        byte[] blockHash = sha256.ComputeHash(buf, 0, nRead);
                        hashesStream.Write(blockHash, 0, blockHash.Length);
                    }
                    bytesRead += len;
                }
                using (SHA256Managed sha256 = new SHA256Managed()) {
                    hashesStream.Position = 0;
                    return sha256.ComputeHash(hashesStream);
                }
            }
        }
    }
}
