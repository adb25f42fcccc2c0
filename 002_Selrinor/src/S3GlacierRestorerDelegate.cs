/*
 * Callback contract through which an S3 Glacier restore reports its progress: status messages,
 * requested and transferred byte counts with their totals, per-path error messages, and a final
 * success or failure.
 */
namespace Selrinor {
    public interface S3GlacierRestorerDelegate {
        bool S3GlacierRestorerMessageDidChange(string msg);
        bool S3GlacierRestorerBytesRequestedDidChange(ulong theRequested);
        bool S3GlacierRestorerTotalBytesToRequestDidChange(ulong theTotal);
        /// <summary>
        /// The progress and error callbacks return bool, letting the receiver answer each update,
        /// while the two completion callbacks return nothing.
        /// </summary>
        bool S3GlacierRestorerDidFinishRequesting();
        bool S3GlacierRestorerBytesTransferredDidChange(ulong theTransferred);
        bool S3GlacierRestorerTotalBytesToTransferDidChange(ulong theTotal);
        bool S3GlacierRestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath);
        void S3GlacierRestorerDidSucceed();
        void S3GlacierRestorerDidFail(FError theError);
    }
}
