/*
 * Writes BlobKeys to binary streams and reads them back. Write always emits the full layout: SHA-1
 * string, stretch flag, storage type, archive id, archive size and upload date. Read consumes only
 * the parts that the given tree version contains. The compression type is not stored; the caller
 * supplies it to Read.
 */
using System;
using System.IO;

namespace Selrinor {
    public class BlobKeyIO {
        /// <summary>
        /// Turns a failed write into an exception instead of returning the error.
        /// </summary>
        public static void Write(BlobKey blobKey, MemoryStream stream) {
            FError error = null;
            if (!Write(blobKey, stream, ref error)) {
                throw new Exception("error writing to memory stream: " + error);
            }
        }

        public static bool Write(BlobKey blobKey, Stream stream, ref FError error) {
            string sha1 = null;
            bool stretchEncryptionKey = false;
            uint storageType = 0;
            string archiveId = null;
            ulong archiveSize = 0;
            DateTime? archiveUploadedDate = null;

            // A null key is written as a null SHA-1 followed by default values, and Read turns
            // that back into a null key.
            if (blobKey != null) {
                sha1 = blobKey.SHA1;
                stretchEncryptionKey = blobKey.StretchEncryptionKey;
                storageType = (uint)blobKey.StorageType;
                archiveId = blobKey.ArchiveId;
                archiveSize = blobKey.ArchiveSize;
                archiveUploadedDate = blobKey.ArchiveUploadedDate;
            }
            return StringIO.Write(sha1, stream, ref error)
                && BooleanIO.Write(stretchEncryptionKey, stream, ref error)
                && IntegerIO.WriteUInt32(storageType, stream, ref error)
                && StringIO.Write(archiveId, stream, ref error)
                && IntegerIO.WriteUInt64(archiveSize, stream, ref error)
                && DateIO.Write(archiveUploadedDate, stream, ref error);
        }

        public static bool Read(ref BlobKey blobKey, Stream theStream, int theTreeVersion, BlobKey.BlobKeyCompressionType theCompressionType, ref FError error) {
            // This is a static function so it can gracefully handle a NULL BlobKey.
            string sha1 = null;
            bool stretchEncryptionKey = false;
            Bucket.StorageType storageType = Bucket.StorageType.S3;
            string archiveId = null;
            ulong archiveSize = 0;
            DateTime? archiveUploadedDate = null;

            if (!StringIO.Read(ref sha1, theStream, ref error)) {
                return false;
            }

            // Below version 14 only the SHA-1 is present; from 14 a stretch flag follows; from 17
            // the storage type and archive fields follow as well. For example, version 15 takes
            // the stretch flag from the stream but leaves the storage type at S3 with no archive
            // id.
            if (theTreeVersion >= 14) {
                if (!BooleanIO.Read(ref stretchEncryptionKey, theStream, ref error)) {
                    return false;
                }
            }
            if (theTreeVersion >= 17) {
                uint storageTypeUInt = 0;
                if (!IntegerIO.ReadUInt32(ref storageTypeUInt, theStream, ref error)
                    || !StringIO.Read(ref archiveId, theStream, ref error)
                    || !IntegerIO.ReadUInt64(ref archiveSize, theStream, ref error)
                    || !DateIO.Read(ref archiveUploadedDate, theStream, ref error)) {
                    return false;
                }
                storageType = (Bucket.StorageType)storageTypeUInt;
            }

            if (sha1 == null) {
                blobKey = null;
            } else {
                // newBlobKey rejects a SHA-1 that is not 20 bytes, and Read then returns false
                // with that error.
                blobKey = BlobKey.newBlobKey(storageType, archiveId, archiveSize, archiveUploadedDate, sha1, stretchEncryptionKey, theCompressionType, ref error);
                if (blobKey == null) {
                    return false;
                }
            }

            return true;
        }
    }
}
