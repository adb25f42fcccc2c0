/*
 * Holds one block of compressed bytes together with its compression type and the length of the
 * data once decompressed; the constructor stores the three values and get-only properties return
 * them.
 */
using System;

namespace Selrinor
{
	public class Chunk {
		private byte[] compressedData;
		private BlobKey.BlobKeyCompressionType compressionType;
		private UInt64 uncompressedLength;

		public Chunk(byte[] theCompressedData, BlobKey.BlobKeyCompressionType theCompressionType, UInt64 theUncompressedLength) {
			this.compressedData = theCompressedData;
			this.compressionType = theCompressionType;
			this.uncompressedLength = theUncompressedLength;
		}

		public byte[] CompressedData {
			get { return this.compressedData; }
		}

		public BlobKey.BlobKeyCompressionType CompressionType {
			get { return this.compressionType; }
		}

		public UInt64 UncompressedLength {
			get { return this.uncompressedLength; }
		}
	}
}
