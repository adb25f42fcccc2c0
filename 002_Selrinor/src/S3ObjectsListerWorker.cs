/*
 * Runs one background thread that pulls prefixes from the shared S3ObjectsLister, lists each
 * prefix with a new S3Lister, and hands the results or a failure back. The thread starts inside
 * the constructor, so creating the object is the only call needed.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using log4net;
using System.Security;
using System.Security.Cryptography;
using System.Xml.Serialization;

namespace Selrinor
{
    public class S3ObjectsListerWorker
    {
        private S3AuthorizationProvider sap;
        private Uri endpoint;
        private WeakReference targetConnectionDelegate;
        private S3ObjectsLister objectsLister;
        
        public S3ObjectsListerWorker(S3AuthorizationProvider theSAP, Uri theEndpoint, TargetConnectionDelegate theTCD, S3ObjectsLister theLister) {
            sap = theSAP;
            endpoint = theEndpoint;
            // The delegate is held weakly; once it has been collected, the S3Lister receives null
            // instead.
            targetConnectionDelegate = new WeakReference(theTCD);
            objectsLister = theLister;
            Thread thread = new Thread(new ThreadStart(this.Run));
            thread.IsBackground = true;
            thread.Name = "S3ObjectsListerWorker";
            thread.Start();
        }
        
        private void Run() {
            for (;;) {
                // A null prefix means the shared list is exhausted and the loop ends.
                string prefix = objectsLister.GetNextPrefix();
                if (prefix == null) {
                    break;
                }
                FError error = null;
                S3Lister lister = new S3Lister(sap, endpoint, prefix, null);
                Dictionary<string, Item> itemsByName = lister.GetItemsByName(targetConnectionDelegate.Target as TargetConnectionDelegate, ref error);
                if (itemsByName == null) {
                    objectsLister.WorkerDidFail(error);
                    // A failure stops only this worker; the others keep draining the remaining
                    // prefixes.
                    break;
                }
                objectsLister.WorkerFoundItemsByName(itemsByName);
            }
            // Reached after both exits from the loop. Without this release, the owner's six
            // semaphore waits would not all complete.
            objectsLister.WorkerDidFinish();
        }
    }
}
