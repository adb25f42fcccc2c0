/*
 * Blob source for a restore. It reports a blob's size through a ref, requests a blob key, copies a
 * blob's data into a buffer, and decides which paths to skip.
 */
namespace Selrinor {
    public interface Restorer {
        string GetErrorDomain();
        bool GetSizeOfBlob(ref ulong theSize, BlobKey theBlobKey, ref FError error);
        bool ShouldSkipFile(string thePath);
        bool RequestBlobKey(BlobKey theBlobKey, ref FError error);
        bool GetDataForBlobKey(BlobKey theBlobKey, System.IO.MemoryStream theOutBuffer, ref FError error);
    }
}
