/*
 * Declares the callbacks a file-scanning worker uses to report scan and upload progress per
 * bucket, ask whether to pause, stop or restart, and count errors; several of them return a bool
 * alongside a ref FError.
 */
namespace Selrinor
{
    using System;

    public interface AgentWorkerThread
    {
        bool AWTFileScannerStatusDidChange(string theStatusMessage, string theCurrentDirectory, ulong theScanned, bool isScanComplete, ulong theUploaded, ulong theTotalToUpload, ref HTTPThrottle theHTTPThrottle, ref FError error);
        /// <summary>
        /// The ref parameters let the implementation hand back the pause decision, its reason and a
        /// CPU usage figure.
        /// </summary>
        bool AWTFileScannerPauseWasRequested(ref bool isPauseRequested, ref string thePauseReason, ref int theCpuUsage, ref FError error);
        void AWTFileScannerWillStartBucket(string theBucketUUID, string theTargetUUID);
        void AWTFileScannerDidFinishBucket(Bucket theBucket, DateTime theStartDateUtc, DateTime theEndDateUtc, ulong theScanned, ulong theUploaded, bool theCreatedNewCommit, int theErrorCount);
        bool AWTDataDidTransfer(ref HTTPThrottle theHTTPThrottle, ref FError error);
        void AWTIncrementErrorCount();
        bool AWTRestartRequested();
        bool AWTStopRequested();
        void AWTRequestStop();
    }
}
