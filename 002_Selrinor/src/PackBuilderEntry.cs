/*
 * Read-only offset and length of one object's bytes inside PackBuilder's in-memory buffer.
 */
namespace Selrinor
{
	public class PackBuilderEntry
	{
		long offset;
		long length;
		
		public PackBuilderEntry(long theOffset, long theLength)
		{
			offset = theOffset;
			length = theLength;
		}
		
		public long Offset {
			get {
				return offset;
			}
		}

		public long Length {
			get {
				return length;
			}
		}
	}
}
