/*
 * Removes a bucket's stored data from its target on a thread started by the constructor, so
 * construction returns at once. Run deletes three paths under the endpoint path and the computer
 * UUID: the bucket's bucketdata entry and its -blobs and -trees packsets. Each removal stands
 * alone; a failure is logged and the next one still runs.
 */
using System.Reflection;
using System.Threading;

using log4net;

namespace Selrinor
{
	/*
	 * Deletes bucketdata and packsets for a given Bucket.
	 * 
	 * This is *not* the same as deleting BackupRecords from Targets.
	 */
	public class BucketDataDeleter
	{
		static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);
		Bucket bucket;
		TargetConnection targetConnection;

		public BucketDataDeleter (Bucket theBucket, TargetConnection theTargetConnection)
		{
			bucket = theBucket;
			targetConnection = theTargetConnection;

			// The thread is left as a foreground thread, so the process does not exit until the
			// removals finish.
			Thread thread = new Thread (new ThreadStart (this.Run));
			thread.Name = "BucketDataDeleter - " + theBucket.BucketUUID;
			thread.Start ();
		}
		void Run() {
			string path = Uris.GetPath (bucket.Target.Endpoint) + "/" + bucket.ComputerUUID + "/bucketdata/" + bucket.BucketUUID;
			Remove (path);
			
			// Remove packsets.
			string packsetName = bucket.BucketUUID + "-blobs";
			path = Uris.GetPath (bucket.Target.Endpoint) + "/" + bucket.ComputerUUID + "/packsets/" + packsetName;
			Remove(path);

			packsetName = bucket.BucketUUID + "-trees";
			path = Uris.GetPath (bucket.Target.Endpoint) + "/" + bucket.ComputerUUID + "/packsets/" + packsetName;
			Remove(path);
		}
		void Remove(string path) {
			FError error = null;
			if (!targetConnection.RemoveItem (path, null, ref error)) {
				log.Error("error deleting " + path + ": " + error);
			}
		}
	}
}
