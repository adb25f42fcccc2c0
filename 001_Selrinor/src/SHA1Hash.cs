/*
 * Produces SHA-1 digests as hex strings for byte arrays, or as raw bytes for a range of a stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace Selrinor
{

public static class SHA1Hash
{
	public static string HashData(byte[] data) {
		string hexHash = null;
		using (SHA1Managed sha1 = new SHA1Managed()) {
			// The digest is turned into text by Strings.HexStringWithBytes.
			hexHash = Strings.HexStringWithBytes(sha1.ComputeHash(data));
		}
		return hexHash;
	}

	/// <summary>
	/// Works like MD5Hash.ComputeHash. It seeks to offset, hashes 64-byte chunks, and passes the
	/// remainder (possibly 0 bytes) to TransformFinalBlock so sha1.Hash is set. A short read
	/// throws.
	/// </summary>
	public static byte[] ComputeHash(Stream stream, long offset, long length) {
		using (SHA1Managed sha1 = new SHA1Managed()) {
			stream.Position = offset;
			int bufSize = 64;
			byte[] buf = new byte[bufSize];
			
			long numConsumed = 0;
			while ((length - numConsumed) >= bufSize) {
				if (stream.Read(buf, 0, bufSize) < bufSize) {
					throw new Exception("unexpected read result in SHA1Hash.ComputeHash");
				}
				sha1.TransformBlock(buf, 0, bufSize, buf, 0);
				numConsumed += bufSize;
			} 
			
			int bytesRemaining = (int)(length - numConsumed);
			if (bytesRemaining > 0 && stream.Read(buf, 0, bytesRemaining) < bytesRemaining) {
				throw new Exception("unexpected read result in SHA1Hash.ComputeHash final read");
			}
			sha1.TransformFinalBlock(buf, 0, bytesRemaining);
			
			return sha1.Hash;
		}
	}
}
}
