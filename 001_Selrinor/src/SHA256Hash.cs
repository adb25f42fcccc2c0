/*
 * Computes SHA-256 digests, either raw or as hex strings via Strings.HexStringWithBytes.
 */
using System.IO;
using System.Security.Cryptography;

namespace Selrinor
{
    public class SHA256Hash
    {
        public static byte[] ComputeHash(byte[] data)
        {
            using (SHA256Managed sha256 = new SHA256Managed())
            {
                return sha256.ComputeHash(data);
            }
        }
        
        public static string HashData(byte[] data)
        {
            return Strings.HexStringWithBytes(ComputeHash(data));
        }
        
        /// <summary>
        /// ComputeHash(Stream) reads from the stream's current position to its end, so the caller
        /// must position the stream first.
        /// </summary>
        public static string HashStream(MemoryStream stream)
        {
			using (SHA256Managed sha256 = new SHA256Managed()) {
				return Strings.HexStringWithBytes(sha256.ComputeHash(stream));
			}
		}
    }
}
