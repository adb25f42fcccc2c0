/*
 * Runs one restore thread that takes items from a shared StandardRestorer until GetNextItem
 * returns null, restoring each one and reporting failures to the delegate. The thread starts
 * inside the constructor, so the worker begins as soon as it is built. However the loop ends (no
 * items left, the delegate asking to stop, or an exception), the finally block calls
 * WorkerDidFinish once for this worker.
 */
using System;
using System.Reflection;
using System.Threading;

namespace Selrinor {
    /// <summary>
    /// One restore thread: takes items from the restorer until none are left, reports each
    /// failed item to the delegate, and tells the restorer when it is done.
    /// </summary>
    public class StandardRestoreWorker {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private StandardRestorer restorer;
        private StandardRestorerDelegate srd;

        public StandardRestoreWorker(StandardRestorer theRestorer, StandardRestorerDelegate theDelegate, int theIndex) {
            this.restorer = theRestorer;
            this.srd = theDelegate;
            Thread t = new Thread(new ThreadStart(this.Run));
            t.Name = "restore worker " + theIndex;
            t.IsBackground = true;
            t.Start();
        }

        private void Run() {
            try {
                while (true) {
                    StandardRestoreItem item = restorer.GetNextItem();
                    if (item == null) {
                        break;
                    }
                    FError error = null;
                    if (!item.Restore(ref error)) {
                        log.Error("failed to restore " + item.Path + ": " + error);
                        // A true reply from the delegate means stop, so this worker takes no more
                        // items. A false reply moves on to the next item.
                        if (srd.StandardRestorerErrorMessageDidOccurForPath(error.Description, item.Path)) {
                            break;
                        }
                    }
                }
            } catch (Exception e) {
                log.Error("exception in restore worker: " + e);
                // A null path marks an error not tied to one item. The delegate's reply is ignored
                // because the loop has already ended.
                srd.StandardRestorerErrorMessageDidOccurForPath(e.Message, null);
            } finally {
                restorer.WorkerDidFinish();
            }
        }
    }
}
