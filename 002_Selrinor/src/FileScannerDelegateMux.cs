/*
 * Lets several worker threads share one FileScannerDelegate by forwarding every delegate call
 * under a single lock, so the wrapped delegate sees one call at a time. It also adds behaviour of
 * its own. It keeps a copy of every reported error with path details, and checks
 * FileScannerShouldContinue on the wrapped delegate at most once every 3 seconds. After each
 * upload callback it stamps its thread count onto the returned HTTPThrottle. The wrapped delegate
 * is held weakly and must outlive the mux.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
    public class FileScannerDelegateMux : FileScannerDelegate, TargetConnectionDelegate, RepoDelegate, DataTransferDelegate
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private WeakReference fsd;     // weakref so as not to have a refcounting cycle
        /// <summary>
        /// Written into the HTTPThrottle after each upload callback. Download callbacks leave the
        /// throttle untouched.
        /// </summary>
        private int threadCount;
        private object lockObject;
        /// <summary>
        /// Grows by one for every error reported through this mux and is never cleared here. The
        /// getter returns the live list without taking the lock.
        /// </summary>
        private List<FError> errorsWithPaths;
        /// <summary>
        /// Seconds value from Dates.TimeIntervalSinceReferenceDate at the last check that returned
        /// true. It starts at 0, so the first call always asks the wrapped delegate.
        /// </summary>
        private double lastShouldContinueCheckTime;

        public FileScannerDelegateMux(FileScannerDelegate theFSD, int theThreadCount)
        {
            this.fsd = new WeakReference(theFSD);
            this.threadCount = theThreadCount;
            this.lockObject = new object();
            this.errorsWithPaths = new List<FError>();
        }

        public List<FError> ErrorsWithPaths
        {
            get
            {
                return this.errorsWithPaths;
            }
        }

        public bool FileScannerStatusDidChange(string theStatusMessage, string theCurrentDirectory, ulong theScanned, bool isScanComplete, ulong theUploaded,
            ulong theTotalToUpload, ref HTTPThrottle theHTTPThrottle, ref FError error)
        {
            lock (lockObject)
            {
                return ((FileScannerDelegate)fsd.Target).FileScannerStatusDidChange(theStatusMessage, theCurrentDirectory, theScanned, isScanComplete, theUploaded,
                    theTotalToUpload, ref theHTTPThrottle, ref error);
            }
        }

        /// <summary>
        /// The path keys are written into the caller's error, and the copy shares that same
        /// UserInfo instance. Later changes to either error's UserInfo are therefore visible in
        /// both.
        /// </summary>
        public bool FileScannerErrorWasAdded(FError theError, string thePath, ref FError error)
        {
            lock (lockObject)
            {
                // Both the error and the path must be present. If the Windows path cannot be
                // computed, only ArqItemPath is added and the failure is logged.
                if (thePath != null && theError != null)
                {
                    // put path info into the error's UserInfo
                    theError.UserInfo.Put("ArqItemPath", thePath);
                    FError windowsPathErr = null;
                    string windowsPath = Strings.GetWindowsPath(thePath, ref windowsPathErr);
                    if (windowsPath == null)
                    {
                        log.Error("failed to get windows path for " + thePath + ": " + windowsPathErr);
                    }
                    else
                    {
                        theError.UserInfo.Put("ArqItemWindowsPath", windowsPath);
                    }
                }

                // make copy just to be clear we won't be modifying the original
                string errorDomain = "MissingErrorDomain";
                string errorDescription = "Missing error description";
                int errorCode = -1;
                UserInfo userInfo = new UserInfo();
                // A null error is replaced with placeholder domain and description, code -1 and an
                // empty UserInfo, so a record is still kept and forwarded.
                if (theError != null)
                {
                    errorDomain = theError.Domain;
                    errorDescription = theError.Description;
                    errorCode = theError.Code;
                    userInfo = theError.UserInfo;
                }
                FError errorWithPath = new FError(errorDomain, errorCode, errorDescription, userInfo);
                errorsWithPaths.Add(errorWithPath);

                return ((FileScannerDelegate)(fsd.Target)).FileScannerErrorWasAdded(errorWithPath, thePath, ref error);
            }
        }

        public bool FileScannerPauseWasRequested(ref bool isPauseRequested, ref string thePauseReason, ref int theCpuUsage, ref FError error)
        {
            lock (lockObject)
            {
                return ((FileScannerDelegate)fsd.Target).FileScannerPauseWasRequested(ref isPauseRequested, ref thePauseReason, ref theCpuUsage, ref error);
            }
        }

        public void FileScannerWillStartBackingUpBucket(string theBucketUUID, string theTargetUUID)
        {
            lock (lockObject)
            {
                ((FileScannerDelegate)(fsd.Target)).FileScannerWillStartBackingUpBucket(theBucketUUID, theTargetUUID);
            }
        }

        public void FileScannerDidFinishBackingUpBucket(Bucket theBucket, DateTime theStartDateUtc, DateTime theEndDateUtc, ulong theScanned,
            ulong theUploaded, bool theCreatedNewCommit, int theErrorCount)
        {
            lock (lockObject)
            {
                ((FileScannerDelegate)(fsd.Target)).FileScannerDidFinishBackingUpBucket(theBucket, theStartDateUtc, theEndDateUtc, theScanned, theUploaded,
                    theCreatedNewCommit, theErrorCount);
            }
        }

        public void FileScannerDelegateAddToLog(string str)
        {
            // just pass this one through
            lock (lockObject)
            {
                ((FileScannerDelegate)(fsd.Target)).FileScannerDelegateAddToLog(str);
            }
        }

        /// <summary>
        /// For example, with the last check at 100.0 s, a call at 102.5 s returns true without
        /// asking. A call at 103.5 s asks the delegate and on true stores 103.5. On false the time
        /// is not stored, so every later call asks again.
        /// </summary>
        public bool FileScannerShouldContinue()
        {
            lock (lockObject)
            {
                bool ret = true;
                if (Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow) - lastShouldContinueCheckTime > 3)
                {
                    ret = ((FileScannerDelegate)(fsd.Target)).FileScannerShouldContinue();
                    if (ret)
                    {
                        // don't update the last time if we're returning false
                        lastShouldContinueCheckTime = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
                    }
                }
                return ret;
            }
        }

        public int FileScannerDelegateErrorCount()
        {
            lock (lockObject)
            {
                return ((FileScannerDelegate)(fsd.Target)).FileScannerDelegateErrorCount();
            }
        }

        public void RepoHeadBlobKeyDidChange(Repo theRepo, BlobKey theFromBlobKey, BlobKey theToBlobKey, bool rewrite)
        {
            lock (lockObject)
            {
                ((FileScannerDelegate)(fsd.Target)).RepoHeadBlobKeyDidChange(theRepo, theFromBlobKey, theToBlobKey, rewrite);
            }
        }

        public void RepoHeadBlobKeyWasDeleted(Repo theRepo)
        {
            lock (lockObject)
            {
                ((FileScannerDelegate)(fsd.Target)).RepoHeadBlobKeyWasDeleted(theRepo);
            }
        }

        /// <summary>
        /// The thread count is written while still holding the lock, before other threads can get
        /// at the throttle through this mux.
        /// </summary>
        public bool DataTransferDidUploadBytes(ulong theCount, ref HTTPThrottle theHTTPThrottle, ref FError error)
        {
            bool ret = false;
            lock (lockObject)
            {
                ret = ((FileScannerDelegate)(fsd.Target)).DataTransferDidUploadBytes(theCount, ref theHTTPThrottle, ref error);
                if (theHTTPThrottle != null)
                {
                    theHTTPThrottle.ThreadCount = this.threadCount;
                }
            }
            return ret;
        }

        public bool DataTransferDidDownloadBytes(ulong theCount, ref HTTPThrottle theHTTPThrottle, ref FError error)
        {
            lock (lockObject)
            {
                return ((FileScannerDelegate)(fsd.Target)).DataTransferDidDownloadBytes(theCount, ref theHTTPThrottle, ref error);
            }
        }

        public HTTPThrottle DataTransferDelegateHTTPThrottle()
        {
            lock (lockObject)
            {
                return ((FileScannerDelegate)(fsd.Target)).DataTransferDelegateHTTPThrottle();
            }
        }

        public void DataTransferDidFail()
        {
            lock (lockObject)
            {
                ((FileScannerDelegate)(fsd.Target)).DataTransferDidFail();
            }
        }

        /// <summary>
        /// Forwarded under the same lock, so retry decisions are made one thread at a time.
        /// </summary>
        public bool TargetConnectionShouldRetryOnTransientError(ref FError error)
        {
            lock (lockObject)
            {
                return ((FileScannerDelegate)(fsd.Target)).TargetConnectionShouldRetryOnTransientError(ref error);
            }
        }
    }
}
