/*
 * Computes MD5 digests over byte arrays or over a byte range of a stream, optionally
 * Base64-encoded through Bytes.EncodeBase64.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor
{
    public class MD5Hash
    {
		/// <summary>
		/// Moves the stream to offset and leaves it at offset + length. A short read throws a plain
		/// Exception rather than returning an FError.
		/// </summary>
		public static byte[] ComputeHash(Stream stream, long offset, long length) {
			using (MD5 md5 = MD5.Create()) {
				md5.Initialize();
				
				stream.Position = offset;
				int bufSize = 64;
				byte[] buf = new byte[bufSize];
				
				long numConsumed = 0;
				// Hashes in 64-byte chunks. For example, length 150 gives two chunks (128 bytes)
				// and a 22-byte tail.
				while ((length - numConsumed) >= bufSize) {
					if (stream.Read(buf, 0, bufSize) < bufSize) {
						throw new Exception("unexpected read result in MD5Hash.ComputeHash");
					}
					md5.TransformBlock(buf, 0, bufSize, buf, 0);
					numConsumed += bufSize;
				} 
				
				int bytesRemaining = (int)(length - numConsumed);
				if (bytesRemaining > 0 && stream.Read(buf, 0, bytesRemaining) < bytesRemaining) {
					throw new Exception("unexpected read result in MD5Hash.ComputeHash final read");
				}
				// This must run even when bytesRemaining is 0, because md5.Hash is only available
				// after the final block.
				md5.TransformFinalBlock(buf, 0, bytesRemaining);
				
				return md5.Hash;
			}
		}
		
		public static string HashDataBase64Encode(byte[] data) {
			MD5 md5 = MD5.Create();
			using (md5) {
				return Bytes.EncodeBase64(md5.ComputeHash(data));
			}
		}
		
		public static string HashDataBase64Encode(Stream stream, long offset, long length) {
			return Bytes.EncodeBase64(ComputeHash(stream, offset, length));
		}
    }
}
