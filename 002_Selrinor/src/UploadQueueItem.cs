/*
 * Describes one unit of upload work: a byte range of a file together with the blob key it is
 * expected to hash to, or a sentinel that marks the end of the queue. Instances come only from the
 * static factories, which call a private Init on a fresh object. ToData and the stream Init are a
 * matched pair: the type as UInt32, then the path, offset and length as UInt64, the blob key's
 * compression type as UInt32, and the blob key.
 */
using System.IO;

namespace Selrinor
{
	public class UploadQueueItem
	{
		/// <summary>
		/// Stored on the wire as a UInt32, so these numeric values are part of the serialized
		/// format.
		/// </summary>
		public enum UploadQueueItemType {
			UploadQueueItemTypeFileChunk = 1,
			UploadQueueItemTypeSentinel = 5
		}
		
		private UploadQueueItem.UploadQueueItemType itemType;
		private string path;
		private BlobKey blobKey;
		private ulong offset;
		private ulong length;
		
		public static UploadQueueItem NewSentinelItem() {
			UploadQueueItem ret = new UploadQueueItem();
			return ret.InitSentinel();
		}
		
		public static UploadQueueItem NewFileChunk(string thePath, ulong theOffset, ulong theLength, BlobKey theBlobKey) {
			UploadQueueItem ret = new UploadQueueItem();
			return ret.Init(thePath, theOffset, theLength, theBlobKey);
		}
		
		public static UploadQueueItem NewItemFromInputStream(Stream theStream, ref FError error) {
			UploadQueueItem ret = new UploadQueueItem();
			return ret.Init(theStream, ref error);
		}
		
		private UploadQueueItem() {}

		private UploadQueueItem InitSentinel() {
			this.itemType = UploadQueueItemType.UploadQueueItemTypeSentinel;
			return this;
		}
		
		private UploadQueueItem Init(string thePath, ulong theOffset, ulong theLength, BlobKey theBlobKey) {
			this.itemType = UploadQueueItemType.UploadQueueItemTypeFileChunk;
			this.path = thePath;
			this.offset = theOffset;
			this.length = theLength;
			this.blobKey = theBlobKey;
			return this;
		}
		
		/// <summary>
		/// Reads the fields in the order ToData writes them and returns null at the first failed
		/// read, with error set by that reader; the item type is cast without any range check.
		/// </summary>
		private UploadQueueItem Init(Stream theStream, ref FError error) {
			uint itemTypeUInt = 0;
			if (!IntegerIO.ReadUInt32(ref itemTypeUInt, theStream, ref error)) {
				return null;
			}
			this.itemType = (UploadQueueItemType)itemTypeUInt;
			
			if (!StringIO.Read(ref path, theStream, ref error)) {
				return null;
			}
			if (!IntegerIO.ReadUInt64(ref offset, theStream, ref error)) {
				return null;
			}
			if (!IntegerIO.ReadUInt64(ref length, theStream, ref error)) {
				return null;
			}
			uint blobKeyCompressionTypeUInt = 0;
			if (!IntegerIO.ReadUInt32(ref blobKeyCompressionTypeUInt, theStream, ref error)) {
				return null;
			}
			if (!BlobKeyIO.Read(ref blobKey, theStream, 22, (BlobKey.BlobKeyCompressionType)blobKeyCompressionTypeUInt, ref error)) {
				return null;
			}
			return this;
		}
		
		public UploadQueueItem.UploadQueueItemType	ItemType {
			get { return this.itemType; }
		}
		
		public string								Path {
			get { return this.path; }
		}
		
		public BlobKey								BlobKey {
			get { return this.blobKey; }
		}
		
		public ulong								Offset {
			get { return this.offset; }
		}
		
		public ulong								Length {
			get { return this.length; }
		}
		
		public byte[] ToData() {
			using (MemoryStream ms = new MemoryStream()) {
				IntegerIO.WriteUInt32((uint)this.itemType, ms);
				StringIO.Write(this.path, ms);
				IntegerIO.WriteUInt64(this.offset, ms);
				IntegerIO.WriteUInt64(this.length, ms);
				// A sentinel has no blob key, so 0 is written as its compression type.
				IntegerIO.WriteUInt32((uint)((this.blobKey != null) ? this.blobKey.CompressionType : 0), ms);
				BlobKeyIO.Write(this.blobKey, ms);
				return ms.ToArray();
			}
		}
		
		public override string ToString() {
			return "<UploadQueueItem " + this.path + " offset=" + this.offset + ",length=" + this.length + ">";
		}
	}
}
