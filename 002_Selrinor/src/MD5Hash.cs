/*
 * Computes MD5 digests, either of a byte range read from a stream or of a whole byte array, with
 * base64 output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using Selrinor;

namespace Selrinor {
	public class MD5Hash {
		/// <summary>
		/// Seeks to offset and feeds 64-byte blocks, then the remainder. For length 150, two blocks
		/// cover 128 bytes and a 22-byte final block follows; length 0 hashes empty input. A short
		/// read throws, and the stream is left positioned after the range.
		/// </summary>
		public static byte[] ComputeHash(Stream stream, long offset, long length) {
			using(MD5 md5 = MD5.Create()) {
				md5.Initialize();
				stream.Position = offset;
				Int32 blockSize = 64;
				byte[] tmp = new byte[blockSize];
				long read = 0;
				for(; length - read >= blockSize; read += blockSize) {
					if(stream.Read(tmp, 0, blockSize) < blockSize) {
						throw new Exception("unexpected read result in MD5Hash.ComputeHash");
					}
					md5.TransformBlock(tmp, 0, blockSize, tmp, 0);
				}
				int remain = (int)(length - read);
				if(remain > 0 && stream.Read(tmp, 0, remain) < remain) {
					throw new Exception("unexpected read result in MD5Hash.ComputeHash final read");
				}
				md5.TransformFinalBlock(tmp, 0, remain);
				return md5.Hash;
			}
		}
		public static string HashDataBase64Encode(byte[] data) {
			MD5 algo = MD5.Create();
			using(algo) {
				return Bytes.EncodeBase64(algo.ComputeHash(data));
			}
		}
		public static string HashDataBase64Encode(Stream stream, long offset, long length) {
			return Bytes.EncodeBase64(ComputeHash(stream, offset, length));
		}
	}
}
