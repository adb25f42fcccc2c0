/*
 * Runs a single background thread that takes paths from a shared PathsDeleter one at a time and
 * asks the target connection to remove each one. A failed removal is logged and the loop moves on
 * to the next path. The thread starts inside the constructor, so draining begins as soon as the
 * worker is built. When the queue is empty, the worker calls WorkerDidFinish.
 */
using Selrinor;
using log4net;
using Newtonsoft.Json.Linq;
using System;
using System.Threading;

namespace Selrinor {
    public class PathsDeleterWorker {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private PathsDeleter pathsDeleter;
        /// <summary>
        /// Held weakly, so the worker does not keep the scanner delegate alive. DeletePath reads
        /// Target on each call, both for the log line and to pass to RemoveItem.
        /// </summary>
        private WeakReference fsd;
        private TargetConnection targetConnection;

        public PathsDeleterWorker(PathsDeleter thePathsDeleter, FileScannerDelegate theFSD, TargetConnection theTargetConnection) {
            this.pathsDeleter = thePathsDeleter;
            this.fsd = new WeakReference(theFSD);
            this.targetConnection = theTargetConnection;
            new Thread(new ThreadStart(this.Run)).Start();
        }
        private void Run() {
            while (true) {
                string thePath = this.pathsDeleter.GetNextPath();
                // A null path is the end signal, and leaving the loop is what lets WorkerDidFinish
                // run.
                if (thePath == null) {
                    break;
                }
                FError err = null;
                if (!DeletePath(thePath, ref err)) {
                    PathsDeleterWorker.log.Error("error deleting " + thePath + ": " + err);
                }
            }
            this.pathsDeleter.WorkerDidFinish();
        }
        private bool DeletePath(string thePath, ref FError error) {
            (this.fsd.Target as FileScannerDelegate).FileScannerDelegateAddToLog("Removing unreferenced object " + thePath + "\n");
            if (!this.targetConnection.RemoveItem(thePath, this.fsd.Target as FileScannerDelegate, ref error)) {
                return false;
            }
            return true;
        }
    }
}
