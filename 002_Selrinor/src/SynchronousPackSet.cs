/*
 * Wraps a PackSet so that every storage operation, from blob lookups and reads to writes, commits,
 * restores, consolidation and deletion, runs while holding a lock on the wrapper instance, one
 * call at a time across threads. A static factory builds the inner PackSet and returns null if
 * that fails, and Dispose releases it.
 */
namespace Selrinor
{
    using System;
    using System.IO;

    public class SynchronousPackSet : IDisposable
    {
        /// <summary>
        /// The wrapped PackSet; it is set once by Init and cleared by Dispose.
        /// </summary>
        private PackSet packSet;

        /// <summary>
        /// Creation has to go through this factory because the constructor is private. Callers get
        /// null, with error as PackSet.NewPackSet left it, when the inner pack set cannot be
        /// created.
        /// </summary>
        public static SynchronousPackSet NewSynchronousPackSet(Fark theFark, Bucket.StorageType theStorageType, string thePackSetName, ObjectEncryptor theObjectEncryptor, 
                bool theSavePacksToCache, PackSetActivityListener theActivityListener, ref FError error)
        {
            return new SynchronousPackSet().Init(theFark, theStorageType, thePackSetName, theObjectEncryptor, theSavePacksToCache, theActivityListener, ref error);
        }
        private SynchronousPackSet()
        {
        }
        private SynchronousPackSet Init(Fark theFark, Bucket.StorageType theStorageType, string thePackSetName, ObjectEncryptor theObjectEncryptor, 
                bool theSavePacksToCache, PackSetActivityListener theActivityListener, ref FError error)
        {
            this.packSet = PackSet.NewPackSet(theFark, theStorageType, thePackSetName, theObjectEncryptor, theSavePacksToCache, theActivityListener, ref error);
            if (packSet == null) {
                return null;
            }
            return this;
        }

        /// <summary>
        /// Unlike the other forwarding methods, this one takes no lock.
        /// </summary>
        public string GetErrorDomain()
        {
            return this.packSet.GetErrorDomain();
        }
        public string GetPackSetName()
        {
            // Locking on this instance serializes the call with every other locked method of the
            // wrapper, so two threads never run PackSet operations concurrently through the same
            // wrapper.
            lock (this) {
                return this.packSet.GetPackSetName();
            }
        }
        public Bucket.StorageType GetStorageType()
        {
            lock (this) {
                return this.packSet.GetStorageType();
            }
        }
        public bool ContainsBlobForSHA1(ref bool contains, string theSHA1, ref ulong dataSize, ref FError error)
        {
            lock (this) {
                return this.packSet.ContainsBlobForSHA1(ref contains, theSHA1, ref dataSize, ref error);
            }
        }
        public PackId GetPackIdForSHA1(string theSHA1, ref FError error)
        {
            lock (this) {
                return this.packSet.GetPackIdForSHA1(theSHA1, ref error);
            }
        }
        public bool GetDataForSHA1(string theSHA1, bool retry, MemoryStream theOutBuffer, ref FError error)
        {
            lock (this) {
                return this.packSet.GetDataForSHA1(theSHA1, retry, theOutBuffer, ref error);
            }
        }
        /// <summary>
        /// Writes run under the same lock as reads, so a concurrent ContainsBlobForSHA1 or
        /// GetDataForSHA1 sees the pack set either before this call or after it.
        /// </summary>
        public bool PutDataForSHA1(MemoryStream stream, long offset, long length, string theSHA1, int theEncryptionVersion, ref FError error)
        {
            lock (this) {
                return this.packSet.PutDataForSHA1(stream, offset, length, theSHA1, theEncryptionVersion, ref error);
            }
        }
        public bool Commit(ref FError error)
        {
            lock (this) {
                return this.packSet.Commit(ref error);
            }
        }
        public bool RestorePackForBlobWithSHA1(string theSHA1, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, ref FError error)
        {
            lock (this) {
                return this.packSet.RestorePackForBlobWithSHA1(theSHA1, theDays, theTier, ref alreadyRestoredOrRestoring, ref error);
            }
        }
        public void ReloadCache()
        {
            lock (this) {
                this.packSet.ReloadCache();
            }
        }
        public bool Consolidate(ref FError error)
        {
            lock (this) {
                return this.packSet.Consolidate(ref error);
            }
        }
        public bool DeleteBlobForSHA1(string theSHA1, ref FError error)
        {
            lock (this) {
                return this.packSet.DeleteBlobForSHA1(theSHA1, ref error);
            }
        }

        /// <summary>
        /// Uses the standard dispose pattern: it releases the inner PackSet and suppresses
        /// finalization. The class itself declares no finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        protected virtual void Dispose(bool disposing)
        {
            // The null check means repeated Dispose calls do nothing after the first, which is the
            // only one that disposes the inner PackSet.
            if (disposing && this.packSet != null) { // dispose managed state (managed objects).
                this.packSet.Dispose();
                this.packSet = null;
            }
        }
    }
}
