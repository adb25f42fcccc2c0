/*
 * Coordinates five workers that delete a list of remote paths. Init opens one target connection
 * per worker and passes it, with this deleter, to a new PathsDeleterWorker. GetNextPath hands out
 * paths one at a time under a lock, and WaitForCompletion blocks until the shared semaphore has
 * been released once for each worker through WorkerDidFinish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Reflection;
using System.Threading;

namespace Selrinor {
    public class PathsDeleter {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        private static int NUM_WORKER_THREADS = 5;
        
        public static PathsDeleter NewPathsDeleter(Target theTarget, FileScannerDelegate theFSD, List<string> thePathsToDelete, ref FError error) {
            PathsDeleter ret = new PathsDeleter();
            return ret.Init(theTarget, theFSD, thePathsToDelete, ref error);
        }
        
        private Target target;
        private WeakReference fsd;
        private List<string> pathsToDelete;
        private int pathsToDeleteIndex;
        private Semaphore workerThreadSemaphore;
        
        private PathsDeleter() {
        }
        
        /// <summary>
        /// Returns only after NUM_WORKER_THREADS releases. Each worker must call WorkerDidFinish
        /// once; with fewer calls this never returns.
        /// </summary>
        public void WaitForCompletion() {
            for (int i = 0; i < NUM_WORKER_THREADS; i++) {
                this.workerThreadSemaphore.WaitOne();
            }
        }
        
        /// <summary>
        /// The lock serialises the index, so no two callers receive the same path. Returns null
        /// when the list is exhausted or when posting the "Removing i of n" status fails. Example:
        /// with 10 paths, the third call posts "Removing 3 of 10".
        /// </summary>
        public string GetNextPath() {
            lock (this) {
                string nextPath = null;
                if (this.pathsToDeleteIndex < this.pathsToDelete.Count) {
                    nextPath = this.pathsToDelete[this.pathsToDeleteIndex];
                    this.pathsToDeleteIndex++;
                    
                    string statusString = "Removing " + this.pathsToDeleteIndex + " of " + this.pathsToDelete.Count + " unreferenced objects";
                    FError error = null;
                    HTTPThrottle httpThrottle = null;
                    if (!(this.fsd.Target as FileScannerDelegate).FileScannerStatusDidChange(statusString, null, 0, false, 0, 0, ref httpThrottle, ref error)) {
                        log.Error(error.ToString());
                        nextPath = null;
                    }
                }
                return nextPath;
            }
        }
        
        public void WorkerDidFinish() {
            this.workerThreadSemaphore.Release();
        }
        
        private PathsDeleter Init(Target theTarget, FileScannerDelegate theFSD, List<string> thePathsToDelete, ref FError error) {
            this.target = theTarget;
            this.fsd = new WeakReference(theFSD);
            this.pathsToDelete = thePathsToDelete;
            
            //Create & init workerThreadSemaphore vars
            this.workerThreadSemaphore = new Semaphore(0, NUM_WORKER_THREADS);
            for (int i = 0; i < NUM_WORKER_THREADS; i++) {
                TargetConnection tc = TargetConnection.NewTargetConnection(this.target, ref error);
                if (tc == null) {
                    return null;
                }
                new PathsDeleterWorker(this, this.fsd.Target as FileScannerDelegate, tc);
            }
            return this;
        }
    }
}
