/*
 * Builds a reflog entry either from a plist dictionary keyed by an id or from a binary stream, and
 * writes it back out in that same binary layout. The two private Init overloads fill the same
 * fields and return null on failure with the error set, so the public factories hand back null
 * rather than a half-filled object. Each entry holds its creation time, a new head blob key, an
 * optional old head blob key and a rewrite flag.
 */
using System;
using System.IO;

namespace Selrinor
{
	/// <summary>
	/// For reading/writing ReflogEntries from downloaded reflog files.
	/// </summary>
	public class ReflogEntry
	{
		/// <summary>
		/// Returns null when the id does not parse as a number or a blob key cannot be built; error
		/// then holds the reason.
		/// </summary>
		public static ReflogEntry NewReflogEntry(string theId, DictNode thePlist, ref FError error) {
			return new ReflogEntry().Init(theId, thePlist, ref error);
		}

		/// <summary>
		/// Reads the layout produced by WriteToStream and returns null on any failed read.
		/// </summary>
		public static ReflogEntry NewReflogEntry(MemoryStream stream, ref FError error) {
			return new ReflogEntry().Init(stream, ref error);
		}

		public DateTime CreatedDateUtc {
			get {
				return this.createdDateUtc;
			}
		}
		public BlobKey NewHeadBlobKey {
			get {
				return this.newHeadBlobKey;
			}
		}

		private DateTime createdDateUtc;
		private string reflogId;
		/// <summary>
		/// Null when the plist had no oldHeadSHA1 entry or the stream's presence flag was false.
		/// </summary>
		private BlobKey oldHeadBlobKey;
		private BlobKey newHeadBlobKey;
		private bool isRewrite;

		#region instance methods

		private ReflogEntry() {
		}

		private ReflogEntry Init(string theId, DictNode thePlist, ref FError error) {
			// Only the part before the first period is kept and must parse as a number. For
			// example, "12345.678" becomes "12345", which is read as 12345 seconds from the
			// reference date used by Dates.
			int periodOrSlashIndex = theId.IndexOf('.');
			if (periodOrSlashIndex >= 0) {
				theId = theId.Substring(0, periodOrSlashIndex);
			}
			this.reflogId = theId;
			#region debug
			log.Debug("reflogId: " + this.reflogId);
			#endregion
			try {
				double createdTimeInterval = double.Parse(this.reflogId);
				this.createdDateUtc = Dates.UtcDateWithTimeIntervalSinceReferenceDate(createdTimeInterval);
				// The old head is optional, and its stretch flag defaults to false when absent.
				if (thePlist.ContainsKey("oldHeadSHA1")) {
					// infer "stretch" key
					bool stretchEncryptionKey = false;
					if (thePlist.BooleanNodeForKey("oldHeadStretchKey") != null) {
						stretchEncryptionKey = thePlist.BooleanNodeForKey("oldHeadStretchKey").BoolValue();
					}
					string sha1 = thePlist.StringNodeForKey("oldHeadSHA1").StringValue();
					// Keys built from a plist always use S3 storage and no compression.
					this.oldHeadBlobKey = BlobKey.newBlobKey(sha1, Bucket.StorageType.S3, stretchEncryptionKey, BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone, ref error);
					if (this.oldHeadBlobKey == null) {
						return null;
					}
				}
				bool stretchEncKey = false;
				if (thePlist.BooleanNodeForKey("newHeadStretchKey") != null) {
					stretchEncKey = thePlist.BooleanNodeForKey("newHeadStretchKey").BoolValue();
				}
				// Unlike the old head, newHeadSHA1 and isRewrite are read with no presence check.
				string newHeadSHA1 = thePlist.StringNodeForKey("newHeadSHA1").StringValue();
				this.newHeadBlobKey = BlobKey.newBlobKey(newHeadSHA1, Bucket.StorageType.S3, stretchEncKey, BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone, ref error);
				if (this.newHeadBlobKey == null) {
					return null;
				}
				this.isRewrite = thePlist.BooleanNodeForKey("isRewrite").BoolValue();
				return this;
			} catch (Exception ex) {
				#region error
				// Any exception inside the try, such as a non-numeric id from double.Parse, ends
				// up here and becomes an FError with code -1.
				log.Error("exception initializing ReflogEntry " + this.reflogId + ": " + ex.Message);
				log.Debug("exception initializing ReflogEntry " + this.reflogId + ": " + ex.ToString());
				#endregion
				error = new FError("RepoErrorDomain", -1, "exception initializing reflog entry: " + ex.Message);
				return null;
			}
		}

		private ReflogEntry Init(MemoryStream stream, ref FError error) {
			DateTime? maybeDate = null;
			if (!DateIO.Read(ref maybeDate, stream, ref error)) {
				return null;
			}
			// Value is taken without a null check, relying on DateIO.Read having set it when it
			// returned true.
			this.createdDateUtc = maybeDate.Value;
			if (!StringIO.Read(ref this.reflogId, stream, ref error)) {
				return null;
			}
			bool hasOldHeadBlobKey = false;
			if (!BooleanIO.Read(ref hasOldHeadBlobKey, stream, ref error)) {
				return null;
			}
			// Each blob key is preceded by two uint32 values, a length and a compression type,
			// which are cast and handed to BlobKeyIO.Read.
			if (hasOldHeadBlobKey) {
				uint oldHeadBlobKeyStringLength = 0;
				uint oldHeadBlobKeyCompressionType = 0;
				if (!IntegerIO.ReadUInt32(ref oldHeadBlobKeyStringLength, stream, ref error)
					|| !IntegerIO.ReadUInt32(ref oldHeadBlobKeyCompressionType, stream, ref error)
					|| !BlobKeyIO.Read(ref this.oldHeadBlobKey, stream, (int)oldHeadBlobKeyStringLength, (BlobKey.BlobKeyCompressionType)oldHeadBlobKeyCompressionType, ref error)) {
					return null;
				}
			}
			uint newHeadBlobKeyStringLength = 0;
			uint newHeadBlobKeyCompressionType = 0;
			if (!IntegerIO.ReadUInt32(ref newHeadBlobKeyStringLength, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref newHeadBlobKeyCompressionType, stream, ref error)
				|| !BlobKeyIO.Read(ref this.newHeadBlobKey, stream, (int)newHeadBlobKeyStringLength, (BlobKey.BlobKeyCompressionType)newHeadBlobKeyCompressionType, ref error)) {
				return null;
			}
			if (!BooleanIO.Read(ref this.isRewrite, stream, ref error)) {
				return null;
			}
			return this;
		}

		/// <summary>
		/// The field order must match Init(MemoryStream) exactly. The old head block appears only
		/// when its presence flag is true.
		/// </summary>
		public void WriteToStream(MemoryStream stream) {
			DateIO.Write(this.createdDateUtc, stream);
			StringIO.Write(this.reflogId, stream);
			BooleanIO.Write(this.oldHeadBlobKey != null, stream);
			if (this.oldHeadBlobKey != null) {
				// The length field is always written as 22, whatever the key, and it is the value
				// the reader passes to BlobKeyIO.Read.
				IntegerIO.WriteUInt32(22u, stream);
				IntegerIO.WriteUInt32(((uint)oldHeadBlobKey.CompressionType), stream);
				BlobKeyIO.Write(this.oldHeadBlobKey, stream);
			}
			IntegerIO.WriteUInt32(22u, stream);
			IntegerIO.WriteUInt32((uint)newHeadBlobKey.CompressionType, stream);
			BlobKeyIO.Write(this.newHeadBlobKey, stream);
			BooleanIO.Write(this.isRewrite, stream);
		}

		#endregion

		#region logging

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		#endregion
	}
}
