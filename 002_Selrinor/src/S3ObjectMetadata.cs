/*
 * Holds one S3 object's path, last-modified time, size, storage class and item id, and serializes
 * them to and from a stream. Write and Init use the same field order: path, date, size as an
 * unsigned 64-bit integer, storage class, item id. Data written by one can therefore only be read
 * back by the other in that order.
 */
namespace Selrinor
{
    using System;
    using System.IO;
    using System.Runtime.CompilerServices;

    public class S3ObjectMetadata
    {
        private string path;
        private DateTime? lastModifiedUtc;
        private long size;
        private string storageClass;
        private string itemId;

        public S3ObjectMetadata(string thePath, DateTime theLastModifiedUtc, long theSize, string theStorageClass, string theItemId)
        {
            this.path = thePath;
            this.lastModifiedUtc = new DateTime?(theLastModifiedUtc);
            this.size = theSize;
            this.storageClass = theStorageClass;
            this.itemId = theItemId;
        }

        public S3ObjectMetadata()
        {
        }

        public S3ObjectMetadata Init(Stream theStream, ref FError error)
        {
            ulong size = 0L;
            // Each read runs only after the previous one has succeeded; the first failure makes
            // Init return null instead of this.
            if (!((StringIO.Read(ref this.path, theStream, ref error) && DateIO.Read(ref this.lastModifiedUtc, theStream, ref error)) && (IntegerIO.ReadUInt64(ref size, theStream, ref error) && StringIO.Read(ref this.storageClass, theStream, ref error)) ? StringIO.Read(ref this.itemId, theStream, ref error) : false))
            {
                return null;
            }
            this.size = (long) size;
            return this;
        }

        public bool Write(Stream theStream, ref FError error)
        {
            return (StringIO.Write(this.path, theStream, ref error) && DateIO.Write(this.lastModifiedUtc, theStream, ref error)) && (IntegerIO.WriteUInt64((ulong) this.size, theStream, ref error) && StringIO.Write(this.storageClass, theStream, ref error)) && StringIO.Write(this.itemId, theStream, ref error);
        }

        public string Path =>
            this.path;

        /// <summary>
        /// Throws InvalidOperationException on an instance made with the parameterless constructor
        /// that Init has not filled.
        /// </summary>
        public DateTime LastModifiedUtc =>
            this.lastModifiedUtc.Value;

        public long Size =>
            this.size;

        public string StorageClass =>
            this.storageClass;
    }
}
