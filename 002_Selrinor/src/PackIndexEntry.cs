/*
 * Read-only record of one index entry: its pack, the offset of the object's header in that pack, a
 * data length and the hex SHA1. PackBuilder seeks to Offset and uses ObjectSHA1 as the object's
 * key.
 */
namespace Selrinor
{
	public class PackIndexEntry
	{
		PackId packId;
		ulong offset;
		ulong dataLength;
		string objectSHA1;
		
		public PackIndexEntry(PackId thePackId, ulong theOffset, ulong theDataLength, string theObjectSHA1)
		{
			packId = thePackId;
			offset = theOffset;
			dataLength = theDataLength;
			objectSHA1 = theObjectSHA1;
		}
		
		public PackId PackId {
			get {
				return packId;
			}
		}

		public ulong Offset {
			get {
				return offset;
			}
		}
		
		public ulong DataLength {
			get {
				return dataLength;
			}
		}
		
		public string ObjectSHA1 {
			get {
				return objectSHA1;
			}
		}
		
		public override string ToString ()
		{
			return "<PackIndexEntry: PackId=" + packId + ",offset=" + offset + ",dataLength=" + dataLength + ", objectSHA1=" + objectSHA1 + ">"; 
		}
	}
}
