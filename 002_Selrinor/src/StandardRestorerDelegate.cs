/*
 * Progress callbacks for a standard restore: messages, restored and total file bytes, per-path
 * errors, and then a final success or failure. Only the update callbacks return bool.
 */
namespace Selrinor {
    public interface StandardRestorerDelegate {
        bool StandardRestorerMessageDidChange(string theMessage);
        bool StandardRestorerFileBytesRestoredDidChange(ulong theTransferred);
        bool StandardRestorerTotalFileBytesToRestoreDidChange(ulong theTotal);
        bool StandardRestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath);
        void StandardRestorerDidSucceed();
        void StandardRestorerDidFail(FError theError);
    }
}
