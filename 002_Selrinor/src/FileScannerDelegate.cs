/*
 * Combines the target-connection, repository and data-transfer delegate interfaces with the
 * callbacks a file scanner uses to report status and errors, ask about pausing, announce the start
 * and end of each bucket's backup, add to the log, ask whether to continue and read the running
 * error count.
 */
namespace Selrinor
{
    using System;

    public interface FileScannerDelegate : TargetConnectionDelegate, RepoDelegate, DataTransferDelegate
    {
        bool FileScannerStatusDidChange(string theStatusMessage, string theCurrentDirectory, ulong theScanned, bool isScanComplete, ulong theUploaded, ulong theTotalToUpload, ref HTTPThrottle theHTTPThrottle, ref FError error);
        bool FileScannerErrorWasAdded(FError theError, string thePath, ref FError error);
        bool FileScannerPauseWasRequested(ref bool isPauseRequested, ref string thePauseReason, ref int theCpuUsage, ref FError error);
        void FileScannerWillStartBackingUpBucket(string theBucketUUID, string theTargetUUID);
        void FileScannerDidFinishBackingUpBucket(Bucket theBucket, DateTime theStartDateUtc, DateTime theEndDateUtc, ulong theScanned, ulong theUploaded, bool theCreatedNewCommit, int theErrorCount);
        void FileScannerDelegateAddToLog(string str);
        bool FileScannerShouldContinue();
        int FileScannerDelegateErrorCount();
    }
}
