/*
 * Identifies a stored blob by its 20-byte SHA-1, together with the storage type, an optional
 * archive id, size and upload date, whether the encryption key is stretched, and the compression
 * type. The newBlobKey factories parse a hex SHA-1, reject anything other than 20 bytes, and then
 * call a matching constructor; the constructors themselves do not check the length. Keys
 * round-trip through JSON via ToJSON and the JToken constructor, and through binary streams via
 * BlobKeyIO. Equals compares every field, while GetHashCode uses only the first hash byte.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json.Linq;

using Selrinor;

namespace Selrinor {
    public class BlobKey {
        /// <summary>
        /// ToJSON and the JSON constructor store these numeric values, so they must not be
        /// renumbered.
        /// </summary>
        public enum BlobKeyCompressionType {
            BlobKeyCompressionNone = 0,
            BlobKeyCompressionGzip = 1,
            BlobKeyCompressionLZ4 = 2
        }

        public static string GetErrorDomain() {
            return "BlobKeyErrorDomain";
        }

        /// <summary>
        /// Always produces a Glacier key with an unstretched encryption key. Forty hex characters
        /// decode to the 20 bytes required; a 38-character string gives 19 bytes and is rejected.
        /// </summary>
        public static BlobKey newBlobKey(string theSHA1, string theArchiveId, ulong theArchiveSize, DateTime? theArchiveUploadedDate, BlobKeyCompressionType theCompressionType, ref FError error) {
            byte[] sha1Bytes = Strings.HexStringToByteArray(theSHA1, ref error);
            if (sha1Bytes == null) {
                return null;
            }
            if (sha1Bytes.Length != 20) {
                error = new FError(BlobKey.GetErrorDomain(), -1, "invalid sha1 '" + theSHA1 + "' for BlobKey (must be 20 bytes)");
                return null;
            }
            // The archive id may be null here; only the SHA-1 is validated.
            return new BlobKey(sha1Bytes, Bucket.StorageType.Glacier, theArchiveId, theArchiveSize, theArchiveUploadedDate, theCompressionType);
        }

        /// <summary>
        /// Leaves the archive fields at their defaults: a null id, size 0 and a null upload date.
        /// </summary>
        public static BlobKey newBlobKey(string theSHA1, Bucket.StorageType theStorageType, bool theStretchEncryptionKey, BlobKeyCompressionType theCompressionType, ref FError error) {
            byte[] sha1Bytes = Strings.HexStringToByteArray(theSHA1, ref error);
            if (sha1Bytes == null) {
                log.Debug("HexStringToByteArray failed");
                return null;
            }
            if (sha1Bytes.Length != 20) {
                log.Debug("sha1Bytes.Length != 20");
                error = new FError(BlobKey.GetErrorDomain(), -1, "invalid sha1 '" + theSHA1 + "' for BlobKey (must be 20 bytes)");
                return null;
            }
            return new BlobKey(sha1Bytes, theStorageType, theStretchEncryptionKey, theCompressionType);
        }

        /// <summary>
        /// The parameter order differs from the first overload: the storage type comes first and
        /// the SHA-1 follows the archive fields.
        /// </summary>
        public static BlobKey newBlobKey(Bucket.StorageType theStorageType, string theArchiveId, ulong theArchiveSize, DateTime? theArchiveUploadedDate, string theSHA1, bool theStretchEncryptionKey, BlobKeyCompressionType theCompressionType, ref FError error) {
            byte[] sha1Bytes = Strings.HexStringToByteArray(theSHA1, ref error);
            if (sha1Bytes == null) {
                return null;
            }
            if (sha1Bytes.Length != 20) {
                error = new FError(BlobKey.GetErrorDomain(), -1, "invalid sha1 '" + theSHA1 + "' for BlobKey (must be 20 bytes)");
                return null;
            }
            return new BlobKey(theStorageType, theArchiveId, theArchiveSize, theArchiveUploadedDate, sha1Bytes, theStretchEncryptionKey, theCompressionType);
        }

        /// <summary>
        /// The copy shares this key's SHA-1 byte array rather than duplicating it.
        /// </summary>
        public BlobKey MakeCopyWithStorageType(Bucket.StorageType theStorageType) {
            return new BlobKey(theStorageType, this.archiveId, this.archiveSize, this.archiveUploadedDate, this.sha1Bytes, this.stretchEncryptionKey, this.compressionType);
        }

        /// <summary>
        /// Takes the storage type from its argument but always clears stretchEncryptionKey.
        /// </summary>
        public BlobKey(byte[] theSHA1Bytes, Bucket.StorageType theStorageType, string theArchiveId, ulong theArchiveSize, DateTime? theArchiveUploadedDate, BlobKeyCompressionType theCompressionType) {
            this.storageType = theStorageType;
            this.archiveId = theArchiveId;
            this.archiveSize = theArchiveSize;
            this.archiveUploadedDate = theArchiveUploadedDate;
            this.sha1Bytes = theSHA1Bytes;
            this.stretchEncryptionKey = false;
            this.compressionType = theCompressionType;
        }

        public BlobKey(byte[] theSHA1Bytes, Bucket.StorageType theStorageType, bool theStretchEncryptionKey, BlobKeyCompressionType theCompressionType) {
            this.sha1Bytes = theSHA1Bytes;
            this.storageType = theStorageType;
            this.stretchEncryptionKey = theStretchEncryptionKey;
            this.compressionType = theCompressionType;
        }

        public BlobKey(Bucket.StorageType theStorageType, string theArchiveId, ulong theArchiveSize, DateTime? theArchiveUploadedDate, byte[] theSHA1Bytes, bool theStretchEncryptionKey, BlobKeyCompressionType theCompressionType) {
            this.storageType = theStorageType;
            this.archiveId = theArchiveId;
            this.archiveSize = theArchiveSize;
            this.archiveUploadedDate = theArchiveUploadedDate;
            this.sha1Bytes = theSHA1Bytes;
            this.stretchEncryptionKey = theStretchEncryptionKey;
            this.compressionType = theCompressionType;
        }

        /// <summary>
        /// Reads the form ToJSON writes; the archive fields may be absent.
        /// </summary>
        public BlobKey(JToken theJSON) {
            FError error = null;
            this.sha1Bytes = Strings.HexStringToByteArray((string)theJSON["sha1"], ref error);
            this.storageType = (Bucket.StorageType)(int)theJSON["storageType"];
            this.archiveId = (string)theJSON["archiveId"];
            this.archiveSize = (ulong?)theJSON["archiveSize"] ?? 0;
            // The upload date is held as the double from Dates.TimeIntervalSince1970 and turned
            // back into a DateTime with the matching Dates helper; a missing key gives null, and a
            // missing archiveSize gives 0.
            double? uploaded = (double?)theJSON["archiveUploadedDate"];
            this.archiveUploadedDate = uploaded.HasValue ? Dates.UtcDateWithTimeIntervalSince1970(uploaded.Value) : (DateTime?)null;
            this.stretchEncryptionKey = (bool)theJSON["stretchEncryptionKey"];
            this.compressionType = (BlobKeyCompressionType)(int)theJSON["compressionType"];
        }

        /// <summary>
        /// Writes archiveSize only together with a non-null archiveId, so a key that has no id but
        /// a nonzero size reads back with size 0.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret["sha1"] = this.SHA1;
            ret["storageType"] = (int)this.storageType;
            if (this.archiveId != null) {
                ret["archiveId"] = this.archiveId;
                ret["archiveSize"] = this.archiveSize;
            }
            if (this.archiveUploadedDate.HasValue) {
                ret["archiveUploadedDate"] = Dates.TimeIntervalSince1970(this.archiveUploadedDate.Value);
            }
            ret["stretchEncryptionKey"] = this.stretchEncryptionKey;
            ret["compressionType"] = (int)this.compressionType;
            return ret;
        }

        /// <summary>
        /// Formats the bytes as hex on every read; 20 bytes give 40 characters.
        /// </summary>
        public string SHA1 {
            get {
                return Strings.HexStringWithBytes(this.sha1Bytes);
            }
        }

        public bool StretchEncryptionKey {
            get {
                return this.stretchEncryptionKey;
            }
        }

        public BlobKeyCompressionType CompressionType {
            get {
                return this.compressionType;
            }
        }

        // If StorageType is Glacier, these two are set.
        public Bucket.StorageType StorageType {
            get {
                return this.storageType;
            }
        }

        public string ArchiveId {
            get {
                return this.archiveId;
            }
        }

        public ulong ArchiveSize {
            get {
                return this.archiveSize;
            }
        }

        public DateTime? ArchiveUploadedDate {
            get {
                return this.archiveUploadedDate;
            }
        }

        /// <summary>
        /// Compares the SHA-1 bytes one by one and then every other field; object.Equals lets a
        /// null archive id or date equal another null.
        /// </summary>
        public override bool Equals(object obj) {
            BlobKey that = obj as BlobKey;
            if (that == null) {
                return false;
            }
            if (this.sha1Bytes.Length != that.sha1Bytes.Length) {
                return false;
            }
            for (int i = 0; i < this.sha1Bytes.Length; i++) {
                if (this.sha1Bytes[i] != that.sha1Bytes[i]) {
                    return false;
                }
            }
            return this.stretchEncryptionKey == that.stretchEncryptionKey
            && this.storageType == that.storageType
            && object.Equals(this.archiveId, that.archiveId)
            && this.archiveSize == that.archiveSize
            && object.Equals(this.archiveUploadedDate, that.archiveUploadedDate)
            && this.compressionType == that.compressionType;
        }

        /// <summary>
        /// Equal keys always share their first SHA-1 byte, so this agrees with Equals, although it
        /// yields only 256 distinct values.
        /// </summary>
        public override int GetHashCode() {
            return this.sha1Bytes[0];
        }

        /// <summary>
        /// S3 and S3Glacier keys print a short form; every other storage type prints as
        /// type=Glacier with the archive fields.
        /// </summary>
        public override string ToString() {
            if (this.storageType == Bucket.StorageType.S3 || this.storageType == Bucket.StorageType.S3Glacier) {
                string storageTypeStr = this.storageType == Bucket.StorageType.S3 ? "S3" : "S3Glacier";
                return "<BlobKey sha1=" + this.SHA1 + ",type=" + storageTypeStr + ",stretchedkey=" + (this.stretchEncryptionKey ? "true" : "false") + ",compression=" + this.compressionType + ">";
            }
            return "<BlobKey sha1=" + this.SHA1 + ",type=Glacier,archiveId=" + this.archiveId + ",archiveSize=" + this.archiveSize + ",archiveUploadedDate=" + this.archiveUploadedDate + ",stretchedkey=" + (this.stretchEncryptionKey ? "true" : "false") + ",compression=" + this.compressionType + ">";
        }

        private Bucket.StorageType storageType;
        private string archiveId;
        private ulong archiveSize;
        private DateTime? archiveUploadedDate;
        private byte[] sha1Bytes;
        private bool stretchEncryptionKey;
        private BlobKeyCompressionType compressionType;

        static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
