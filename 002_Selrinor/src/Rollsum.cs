/*
 * Keeps a rolling checksum over the last 1024 bytes fed to Roll, for cutting data into
 * content-defined pieces; after each Roll, AtBoundary reports a cut point.
 */
namespace Selrinor
{
	/*
	 * Based on bupsplit.c from bup.
	 */
	public class Rollsum
	{
		private const uint ROLLSUM_CHAR_OFFSET = 31;
		private const int RS_BLOBBITS = 21;
		private const int RS_BLOBSIZE = 2097152 /* 1 << 21 */;
		private const int RS_WINDOWBITS = 11;
		private const int RS_WINDOWSIZE = 1024 /* 1 << 11 */;

		private uint s1;
		private uint s2;
		private int wofs;

		private byte[] window = new byte[RS_WINDOWSIZE];

		public Rollsum()
		{
			s1 = RS_WINDOWSIZE * ROLLSUM_CHAR_OFFSET;
			s2 = RS_WINDOWSIZE * (RS_WINDOWSIZE - 1) * ROLLSUM_CHAR_OFFSET;
			wofs = 0;
		}

		public void Roll(byte b)
		{
			Add(window[wofs], b);
			window[wofs] = b;
			wofs = (wofs + 1) % RS_WINDOWSIZE;
		}

		public bool AtBoundary()
		{
			// A boundary is where the low 21 bits of s2 are all ones, that is s2 & 0x1FFFFF ==
			// 0x1FFFFF.
			if ((s2 & (uint)(RS_BLOBSIZE - 1)) == (RS_BLOBSIZE - 1))
			{
				return true;
			}
			else
			{
				return false;
			}
		}

		private void Add(byte drop, byte add)
		{
			s1 += (uint)add - (uint)drop;
			s2 += s1 - RS_WINDOWSIZE * (drop + ROLLSUM_CHAR_OFFSET);
		}
	}
}
