/*
 * Each instance runs one deletion thread, which starts as soon as the object is built. The thread
 * takes paths from the shared deleter and removes each through the remote file system. A failure
 * is logged and the loop moves on. When the deleter returns null, the thread calls WorkerDidFinish
 * so that WaitForCompletion can count it as done.
 */
using System;
using System.Threading;

namespace Selrinor {
    public class RemoteFSFileDeleterWorker {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private RemoteFSFileDeleter deleter;
        private RemoteFS remoteFS;
        /// <summary>
        /// Held weakly, so a worker does not keep the delegate alive. If the delegate has been
        /// collected, Target is null and null is passed to RemoveItem.
        /// </summary>
        private WeakReference targetConnectionDelegate;

        public RemoteFSFileDeleterWorker(RemoteFSFileDeleter theDeleter, RemoteFS theRemoteFS, TargetConnectionDelegate theTCD, string theThreadName) {
            this.deleter = theDeleter;
            this.remoteFS = theRemoteFS;
            this.targetConnectionDelegate = new WeakReference(theTCD);

            Thread t = new Thread(new ThreadStart(this.Run));
            t.Name = theThreadName;
            t.Start();
        }

        private void Run() {
            while (true) {
                // get a path
                string path = deleter.GetNextPath();
                if (path == null) {
                    break;
                }

                // delete it
                FError e = null;
                if (!DeletePath(path, ref e)) {
                    log.Error("failed to delete " + path + ": " + e.Description);
                }
            }

            // This must run exactly once per thread, or WaitForCompletion blocks forever.
            deleter.WorkerDidFinish();
        }

        private bool DeletePath(string thePath, ref FError error) {
            return remoteFS.RemoveItem(thePath, targetConnectionDelegate.Target as TargetConnectionDelegate, ref error);
        }
    }
}
