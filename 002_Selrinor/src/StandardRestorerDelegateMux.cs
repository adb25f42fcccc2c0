/*
 * Lets several restore workers call one StandardRestorerDelegate from their own threads. Every
 * call takes the same lock, so the wrapped delegate sees one call at a time. Only a weak reference
 * is kept, so the workers holding this mux do not keep the delegate alive. Once it has been
 * collected, the bool callbacks answer true (stop) and the void ones do nothing.
 */
using System;

namespace Selrinor {
    /// <summary>
    /// Forwards every StandardRestorerDelegate call to one delegate under a single lock, so the
    /// restore workers can share it. The delegate is held weakly; once it is gone, progress calls
    /// report a cancel.
    /// </summary>
    public class StandardRestorerDelegateMux : StandardRestorerDelegate {
        private WeakReference srd;
        private readonly object lockObject = new object();

        public StandardRestorerDelegateMux(StandardRestorerDelegate theDelegate) {
            // The WeakReference lets the delegate be collected while workers still hold this mux.
            this.srd = new WeakReference(theDelegate);
        }

        private StandardRestorerDelegate Delegate {
            get { return srd.Target as StandardRestorerDelegate; }
        }

        public bool StandardRestorerMessageDidChange(string theMessage) {
            lock (lockObject) {
                // True tells the caller to stop, as StandardRestoreWorker does on an error. With
                // no delegate left, true ends the restore rather than running it with nobody to
                // report to.
                return Delegate == null || Delegate.StandardRestorerMessageDidChange(theMessage);
            }
        }
        public bool StandardRestorerFileBytesRestoredDidChange(ulong theTransferred) {
            lock (lockObject) {
                return Delegate == null || Delegate.StandardRestorerFileBytesRestoredDidChange(theTransferred);
            }
        }
        public bool StandardRestorerTotalFileBytesToRestoreDidChange(ulong theTotal) {
            lock (lockObject) {
                return Delegate == null || Delegate.StandardRestorerTotalFileBytesToRestoreDidChange(theTotal);
            }
        }
        public bool StandardRestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath) {
            lock (lockObject) {
                return Delegate == null || Delegate.StandardRestorerErrorMessageDidOccurForPath(theErrorMessage, thePath);
            }
        }
        public void StandardRestorerDidSucceed() {
            lock (lockObject) {
                if (Delegate != null) {
                    Delegate.StandardRestorerDidSucceed();
                }
            }
        }
        public void StandardRestorerDidFail(FError theError) {
            lock (lockObject) {
                if (Delegate != null) {
                    Delegate.StandardRestorerDidFail(theError);
                }
            }
        }
    }
}
