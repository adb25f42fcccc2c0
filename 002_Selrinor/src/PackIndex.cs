/*
 * Parses an index stream, in the layout PackBuilder writes, into one PackIndexEntry per object. It
 * checks the magic number and version 2, reads the 256 fanout words, and then reads each object's
 * offset, length, 20-byte SHA1 and four trailing bytes. Any short read or mismatch returns null
 * with error set.
 */
using System.IO;
using System.Collections.Generic;

namespace Selrinor
{
	public class PackIndex
	{
		public static string GetErrorDomain() {
			return "PackIndexErrorDomain";
		}
		
		public static List<PackIndexEntry> ReadPackIndexEntries(PackId packId, Stream stream, ref FError error) {
			uint magicNumber = 0;
			if (!IntegerIO.ReadUInt32(ref magicNumber, stream, ref error)) {
				return null;
			}
			if (magicNumber != 0xff744f63) {
				error = new FError(GetErrorDomain(), -1, "unexpected index magic number");
				return null;
			}
			uint indexVersion = 0;
			if (!IntegerIO.ReadUInt32(ref indexVersion, stream, ref error)) {
				return null;
			}
			if (indexVersion != 2) {
				error = new FError(GetErrorDomain(), -1, "unexpected index version");
				return null;
			}
			
			// Only the last fanout word survives this loop. Because the fanout holds running
			// totals, that word is the object count: for example, 3 for three objects.
			uint objectCount = 0;
			for (int i = 0; i < 256; i++) {
				if (!IntegerIO.ReadUInt32(ref objectCount, stream, ref error)) {
					return null;
				}
			}

			List<PackIndexEntry> packEntries = new List<PackIndexEntry>();
			for (uint i = 0; i < objectCount; i++) {
				ulong objectOffset = 0;
				if (!IntegerIO.ReadUInt64(ref objectOffset, stream, ref error)) {
					return null;
				}
				ulong dataLength = 0;
				if (!IntegerIO.ReadUInt64(ref dataLength, stream, ref error)) {
					return null;
				}
				byte[] sha1Bytes = Streams.ReadExactly(stream, 20, ref error);
				if (sha1Bytes == null) {
					return null;
				}
				// The four trailing bytes of each entry are read and thrown away.
				if (Streams.ReadExactly(stream, 4, ref error) == null) {
					return null;
				}
				string objectSHA1 = Strings.HexStringWithBytes(sha1Bytes);
				PackIndexEntry entry = new PackIndexEntry(packId, objectOffset, dataLength, objectSHA1);
				packEntries.Add(entry);
			}
			return packEntries;
		}
	}
}
