using System;
using System.IO;
using System.Threading;

namespace Selrinor
{
	/// <summary>
	/// Splits a stream into content-defined chunks: a chunk ends where the Rollsum of the last
	/// 1024 bytes is at a boundary (about every 2 MiB), or at MAX_CHUNK_SIZE. The same bytes
	/// always give the same chunks, so unchanged parts of a file give the same blobs.
	/// </summary>
	public class SynchronousChunker
	{
		private const int MAX_CHUNK_SIZE = 16 * 1024 * 1024;
		private const int BUFFER_SIZE = 65536;

		private Stream stream;
		private Rollsum rollsum = new Rollsum();
		private byte[] buffer = new byte[BUFFER_SIZE];
		private int bufferLength = 0;
		private int bufferOffset = 0;
		private bool endOfStream = false;

		public SynchronousChunker(Stream theStream)
		{
			this.stream = theStream;
		}

		public static string GetErrorDomain()
		{
			return "SynchronousChunkerErrorDomain";
		}

		public bool HasMoreChunks(ref bool hasMore, ref FError error)
		{
			if (!FillBuffer(ref error)) {
				return false;
			}
			hasMore = bufferOffset < bufferLength;
			return true;
		}

		/// <summary>
		/// Appends the next chunk to theOutBuffer. With theCPUUsage below 100 it sleeps after each
		/// read so that chunking takes about that share of one CPU.
		/// </summary>
		public bool GetNextChunk(int theCPUUsage, MemoryStream theOutBuffer, ref FError error)
		{
			long chunkLength = 0;
			while (true) {
				if (!FillBuffer(ref error)) {
					return false;
				}
				if (bufferOffset >= bufferLength) {
					return true;
				}
				DateTime start = DateTime.UtcNow;
				int begin = bufferOffset;
				bool atBoundary = false;
				while (bufferOffset < bufferLength && chunkLength < MAX_CHUNK_SIZE) {
					rollsum.Roll(buffer[bufferOffset]);
					bufferOffset++;
					chunkLength++;
					if (rollsum.AtBoundary()) {
						atBoundary = true;
						break;
					}
				}
				theOutBuffer.Write(buffer, begin, bufferOffset - begin);
				if (theCPUUsage > 0 && theCPUUsage < 100) {
					double ms = (DateTime.UtcNow - start).TotalMilliseconds;
					Thread.Sleep((int)(ms * (100 - theCPUUsage) / theCPUUsage));
				}
				if (atBoundary || chunkLength >= MAX_CHUNK_SIZE) {
					return true;
				}
			}
		}

		private bool FillBuffer(ref FError error)
		{
			if (bufferOffset < bufferLength || endOfStream) {
				return true;
			}
			try {
				bufferLength = stream.Read(buffer, 0, BUFFER_SIZE);
			} catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, "read error: " + e.Message);
				return false;
			}
			bufferOffset = 0;
			endOfStream = (bufferLength == 0);
			return true;
		}
	}
}
