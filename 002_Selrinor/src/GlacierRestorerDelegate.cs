/*
 * Callback contract through which a Glacier restore reports its progress: status messages,
 * requested and transferred byte counts with their totals, per-path error messages, and a final
 * success or failure.
 */
namespace Selrinor {
    public interface GlacierRestorerDelegate {
        bool GlacierRestorerMessageDidChange(string msg);
        bool GlacierRestorerBytesRequestedDidChange(ulong theRequested);
        bool GlacierRestorerTotalBytesToRequestDidChange(ulong theTotal);
        /// <summary>
        /// The progress and error callbacks return bool, letting the receiver answer each update,
        /// while the two completion callbacks return nothing.
        /// </summary>
        bool GlacierRestorerDidFinishRequesting();
        bool GlacierRestorerBytesTransferredDidChange(ulong theTransferred);
        bool GlacierRestorerTotalBytesToTransferDidChange(ulong theTotal);
        bool GlacierRestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath);
        void GlacierRestorerDidSucceed();
        void GlacierRestorerDidFail(FError theError);
    }
}
