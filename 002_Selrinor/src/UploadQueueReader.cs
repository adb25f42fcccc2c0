/*
 * Hands upload-queue items to a pool of worker threads that it starts itself. GetNextItem pulls
 * from the BucketFileScanner under a lock, so only one worker takes an item at a time. From the
 * call that receives a sentinel onward, or once Stop is called, every call returns null with error
 * code -4 in this reader's domain, and the workers take that as the signal to exit.
 */
using System.Reflection;
using log4net;

namespace Selrinor
{	
	public class UploadQueueReader
	{
		private static readonly ILog 		log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		private readonly object			lockObject = new object();
		private BucketFileScanner		bucketFileScanner;
		private Repo					repo;
		private bool					noMoreItems;
		
		
		public UploadQueueReader(BucketFileScanner theBFS, Repo theRepo, FileScannerDelegate theFSD, int theNumberOfWorkerThreads) {
			this.bucketFileScanner = theBFS;
			this.repo = theRepo;
			
			log.Debug("creating " + theNumberOfWorkerThreads + " worker threads");
			
			// Each UploadQueueWorker starts its own thread in its constructor, so no reference to
			// it is kept here.
			for (int i = 0; i < theNumberOfWorkerThreads; i++) {
				new UploadQueueWorker(this.bucketFileScanner, this, repo, theFSD, "upload thread " + (i+1));
			}
		}
		
		public string GetErrorDomain() {
			return "UploadQueueReaderErrorDomain";
		}
		
		public void Stop() {
			this.noMoreItems = true;
		}
		
		public UploadQueueItem GetNextItem(ref FError error) {
			UploadQueueItem ret = null;
			bool gotError = false;
			lock(this.lockObject) {
				if (!this.noMoreItems) {
					ret = this.bucketFileScanner.GetNextItem();
					if (ret == null) {
						log.Error("unexpected result: no next item from BucketFileScanner");
					} else {
						log.Debug("got next upload-queue item: " + ret);
						if (ret.ItemType == UploadQueueItem.UploadQueueItemType.UploadQueueItemTypeSentinel) {
							log.Debug("received sentinel item; no more items");
							this.noMoreItems = true;
						}
					}
				}
				gotError = this.noMoreItems;
			}
			if (gotError) {
				error = new FError(this.GetErrorDomain(), -4, "no more items");
				return null;
			}
			return ret;
		}
	}
}
