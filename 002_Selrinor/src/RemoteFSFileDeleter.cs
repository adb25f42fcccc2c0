/*
 * Deletes a list of remote paths in parallel. The constructor starts five worker threads. Each
 * worker repeatedly pulls the next path from GetNextPath until it gets null, then calls
 * WorkerDidFinish. WaitForCompletion takes the semaphore once per worker, so it returns only after
 * every worker has signalled.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace Selrinor {
    public class RemoteFSFileDeleter {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private static int NUM_WORKER_THREADS = 5;

        private RemoteFS remoteFS;
        private List<string> filePaths;
        private int filePathsIndex = 0;
        private Semaphore workerThreadSemaphore;
        private readonly object lockObject;
        private DeleteDelegate dd;

        public RemoteFSFileDeleter(RemoteFS theRemoteFS, List<string> theFilePaths, DeleteDelegate theDD, TargetConnectionDelegate theTCD) {
            this.remoteFS = theRemoteFS;
            this.filePaths = theFilePaths;
            this.dd = theDD;
            // The count starts at zero so that WaitOne blocks until workers release it, and each
            // of the five workers releases it once.
            this.workerThreadSemaphore = new Semaphore(0, NUM_WORKER_THREADS);
            this.lockObject = new object();
            for (int i = 0; i < NUM_WORKER_THREADS; i++) {
                string name = "FileDeleter worker " + (i + 1);
                new RemoteFSFileDeleterWorker(this, theRemoteFS, theTCD, name);
            }
        }

        public void WaitForCompletion() {
            for (int i = 0; i < NUM_WORKER_THREADS; i++) {
                this.workerThreadSemaphore.WaitOne();
            }
        }

        public string GetNextPath() {
            string ret = null;
            // The lock makes each path go to exactly one worker.
            lock (lockObject) {
                if (this.filePathsIndex < filePaths.Count) {
                    ret = this.filePaths[this.filePathsIndex];
                    this.filePathsIndex++;
                }
            }

            // call delete delegate while not locked
            if (ret != null && dd != null) {
                FError e = null;
                // The index has already been incremented, so it counts the paths handed out: with
                // three paths, the first call reports 1 of 3. A false result makes this worker
                // receive null and stop.
                if (!dd.DidDelete(this.filePathsIndex, this.filePaths.Count, ref e)) {
                    return null;
                }
            }
            return ret;
        }

        public void WorkerDidFinish() {
            this.workerThreadSemaphore.Release();
        }
    }
}
