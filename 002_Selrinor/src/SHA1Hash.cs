/*
 * Computes SHA-1 digests: a hex string for a byte array, or raw bytes for a stream range.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor {
	public static class SHA1Hash {
		public static string HashData(byte[] data) {
			string ret = null;
			using(SHA1Managed sha = new SHA1Managed()) {
				ret = Strings.HexStringWithBytes(sha.ComputeHash(data));
			}
			return ret;
		}
		/// <summary>
		/// Same block loop as MD5Hash.ComputeHash. For length 70, one 64-byte block is followed by
		/// a 6-byte final block; a short read throws.
		/// </summary>
		public static byte[] ComputeHash(Stream stream, long offset, long length) {
			using(SHA1Managed sha = new SHA1Managed()) {
				stream.Position = offset;
				Int32 blockSize = 64;
				byte[] tmp = new byte[blockSize];
				long read = 0;
				for(; length - read >= blockSize; read += blockSize) {
					if(stream.Read(tmp, 0, blockSize) < blockSize) {
						throw new Exception("unexpected read result in SHA1Hash.ComputeHash");
					}
					sha.TransformBlock(tmp, 0, blockSize, tmp, 0);
				}
				int remain = (int)(length - read);
				if(remain > 0 && stream.Read(tmp, 0, remain) < remain) {
					throw new Exception("unexpected read result in SHA1Hash.ComputeHash final read");
				}
				sha.TransformFinalBlock(tmp, 0, remain);
				return sha.Hash;
			}
		}
	}
}
