using System;
using System.IO;

namespace Selrinor
{
	/// <summary>
	/// Microsoft's QuickXorHash, the content hash OneDrive and SharePoint report: each input byte is
	/// XORed into a 160-bit circular vector 11 bits further on than the byte before it, then the
	/// input length (64-bit little-endian) is XORed into the last 8 bytes.
	/// </summary>
	public class QuickXorHash
	{
		private const int WIDTH_IN_BITS = 160;
		private const int SHIFT = 11;
		private const int BUFSIZE = 65536;

		public static byte[] ComputeHash(Stream stream, long offset, long length) {
			byte[] hash = new byte[WIDTH_IN_BITS / 8];
			byte[] buf = new byte[BUFSIZE];
			stream.Position = offset;
			int bitPosition = 0;
			long bytesRead = 0;
			while (bytesRead < length) {
				int nRead = stream.Read(buf, 0, (int)Math.Min(BUFSIZE, length - bytesRead));
				if (nRead <= 0) {
					throw new Exception("unexpected end of stream: expected " + length + " bytes but got " + bytesRead);
				}
				for (int i = 0; i < nRead; i++) {
					int index = bitPosition / 8;
					int bit = bitPosition % 8;
					hash[index] ^= (byte)(buf[i] << bit);
					if (bit > 0) {
						hash[(index + 1) % hash.Length] ^= (byte)(buf[i] >> (8 - bit));
					}
					bitPosition = (bitPosition + SHIFT) % WIDTH_IN_BITS;
				}
				bytesRead += nRead;
			}
			for (int i = 0; i < 8; i++) {
				hash[hash.Length - 8 + i] ^= (byte)(length >> (8 * i));
			}
			return hash;
		}
	}
}
