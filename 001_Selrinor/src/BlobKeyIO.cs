/*
 * Writes a blob key as a fixed sequence of fields and reads it back using a layout that depends on
 * the tree version. Write always emits sha1, stretch flag, storage type, archive id, archive size
 * and upload date; for a null key it writes empty defaults with a null sha1, which Read maps back
 * to a null key. The compression type comes from the caller, not the stream.
 */
using System;
using System.IO;
using BlobKeyCompressionType = Selrinor.BlobKey.BlobKeyCompressionType;
using Arq5StorageType = Selrinor.Bucket.StorageType;

namespace Selrinor
{
    public class BlobKeyIO
    {
        /// <summary>
        /// Throws instead of returning false, for callers that write to memory and have no error to
        /// pass up.
        /// </summary>
        public static void Write(BlobKey blobKey, MemoryStream stream) {
			FError error = null;
			if (!Write(blobKey, stream, ref error)) {
				throw new Exception("error writing to memory stream: " + error?.ToString());
			}
        }

		public static bool Write(BlobKey blobKey, Stream stream, ref FError error) {
			string sha1 = null;
            bool stretchKey = false;
            uint storageType = 0;
            string archiveId = null;
            ulong archiveSize = 0;
            DateTime? archiveUploadedDate = null;
            if (blobKey != null) {
                sha1 = blobKey.SHA1;
                stretchKey = blobKey.StretchEncryptionKey;
                storageType = (uint)blobKey.StorageType;
                archiveId = blobKey.ArchiveId;
                archiveSize = blobKey.ArchiveSize;
                archiveUploadedDate = blobKey.ArchiveUploadedDate;
            }
			// The && chain stops at the first failed write, leaving error as that write set it.
			return StringIO.Write(sha1, stream, ref error) && 
				BooleanIO.Write(stretchKey, stream, ref error) && 
				IntegerIO.WriteUInt32(storageType, stream, ref error) && 
				StringIO.Write(archiveId, stream, ref error) && 
				IntegerIO.WriteUInt64(archiveSize, stream, ref error) && 
				DateIO.Write(archiveUploadedDate, stream, ref error);
        }
        
        public static bool Read(ref BlobKey blobKey, Stream theStream, int theTreeVersion, BlobKeyCompressionType theCompressionType, ref FError error) {
            string sha1 = null;
            bool stretchKey = false;
            // Defaults kept for versions that do not store these fields: storage S3, no archive
            // id, size zero, no upload date.
            Arq5StorageType storageType = Arq5StorageType.S3;
            string archiveId = null;
            ulong archiveSize = 0;
            DateTime? archiveUploadedDate = null;
            
            // The stretch flag exists from version 14; before that it stays false.
            if (!StringIO.Read(ref sha1, theStream, ref error) ||
                ((theTreeVersion >= 14) && !BooleanIO.Read(ref stretchKey, theStream, ref error))) {
                return false;
            }
            // From version 17 on, the storage type, archive id, size and upload date follow; the
            // raw 32-bit storage value is cast to the enum as it is.
            if (theTreeVersion >= 17) {
                uint st = 0;
                if (!IntegerIO.ReadUInt32(ref st, theStream, ref error) ||
                    !StringIO.Read(ref archiveId, theStream, ref error) ||
                    !IntegerIO.ReadUInt64(ref archiveSize, theStream, ref error) ||
                    !DateIO.Read(ref archiveUploadedDate, theStream, ref error)) {
                    return false;
                }
                storageType = (Arq5StorageType)st;
            }
            
            // A null sha1 means no key was stored, so the result is null and the read still counts
            // as a success.
            if (sha1 == null) {
                blobKey = null;
            } else {
                blobKey = BlobKey.newBlobKey(storageType, archiveId, archiveSize, archiveUploadedDate, sha1, stretchKey, theCompressionType, ref error);
                if (blobKey == null) {
                    return false;
                }
            }
            
            return true;
        }
    }
}
