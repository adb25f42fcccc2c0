/*
 * Lists every object under one S3 path by splitting the key space into 256 prefixes of two hex
 * digits and listing those prefixes in parallel. GetItemsByName starts six S3ObjectsListerWorker
 * threads. Each thread repeatedly takes a prefix from GetNextPrefix, lists it, reports through
 * WorkerFoundItemsByName or WorkerDidFail, and finally calls WorkerDidFinish. The prefix list, the
 * merged results and the error are shared across those threads under lock(this), and the semaphore
 * lets the caller block until all six threads are done.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using System.Security;
using System.Linq;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Selrinor
{
    public class S3ObjectsLister
    {
        private const int NUM_WORKER_THREADS = 6;
        private S3AuthorizationProvider sap;
        private Uri endpoint;
        private string path;
        private Semaphore workerThreadSemaphore;
        private List<string> prefixes;
        private Dictionary<string, Item> itemsByName;
        private FError _error;
        
        public S3ObjectsLister(S3AuthorizationProvider theSAP, Uri theEndpoint, string thePath) {
            sap = theSAP;
            endpoint = theEndpoint;
            path = thePath;
            // Starts at zero and can count up to six releases, one per worker's WorkerDidFinish.
            workerThreadSemaphore = new Semaphore(0, NUM_WORKER_THREADS);

            prefixes = new List<string>();
            // The {0:x2} format gives two lowercase hex digits, so a path of a/ yields a/00, a/01,
            // up to a/ff.
            for (int i = 0; i <= 255; i++) {
                string s = thePath + String.Format("{0:x2}", i);
                prefixes.Add(s);
            }
            
            itemsByName = new Dictionary<string,Item>();
        }
        
        public Dictionary<string, Item> GetItemsByName(TargetConnectionDelegate theTCD, ref FError error) {
            for (int i = 0; i < NUM_WORKER_THREADS; i++) {
                new S3ObjectsListerWorker(sap, endpoint, theTCD, this);
            }
            for (int i = 0; i < NUM_WORKER_THREADS; i++) {
                // Six waits match the six workers, so this returns only after each worker has left
                // its loop.
                workerThreadSemaphore.WaitOne();
            }
            // If any worker failed, the partial results are dropped and the last recorded error is
            // returned.
            if (_error != null) {
                error = _error;
                return null;
            }
            return itemsByName;
        }
        
        public string GetNextPrefix() {
            string prefix = null;
            lock(this) {
                if (prefixes.Count > 0) {
                    // Taking from the end hands prefixes out in reverse, starting with ff. A null
                    // return means none are left.
                    prefix = prefixes.Last();
                    prefixes.RemoveAt(prefixes.Count - 1);
                }
            }
            return prefix;
        }
        
        public void WorkerDidFail(FError theError) {
            lock(this) {
                _error = theError;
            }
        }
        /// <summary>
        /// An entry whose name is already present overwrites the earlier one.
        /// </summary>
        public void WorkerFoundItemsByName(Dictionary<string, Item> theItemsByName) {
            lock(this) {
                foreach (string name in theItemsByName.Keys) {
                    itemsByName[name] = theItemsByName[name];
                }
            }
        }
        public void WorkerDidFinish() {
            workerThreadSemaphore.Release();
        }
    }
}
