/*
 * Single shared instance that creates and starts restore jobs and keeps each job and its latest
 * status by UUID. As the listener of every job it creates, it stores each status it receives and
 * forwards it to its own listeners. Each collection is guarded by locking that collection itself.
 * Listeners are copied under the lock and called outside it.
 */
using System.Collections.Generic;

namespace Selrinor
{
	public class RestoreJobFactory : RestoreJobListener
	{
		private static RestoreJobFactory sharedFactory = new RestoreJobFactory();
		public static RestoreJobFactory SharedFactory
		{
			get
			{
				return sharedFactory;
			}
		}

		private HashSet<RestoreJobFactoryListener> listeners = new HashSet<RestoreJobFactoryListener>();
		private Dictionary<string, RestoreJob> restoreJobsById = new Dictionary<string, RestoreJob>();
		private Dictionary<string, RestoreJobStatus> statusesById = new Dictionary<string, RestoreJobStatus>();

		private RestoreJobFactory()
		{
		}

		public string GetErrorDomain()
		{
			return "RestoreJobFactoryErrorDomain";
		}

		public void AddListener(RestoreJobFactoryListener theListener)
		{
			lock (listeners)
			{
				listeners.Add(theListener);
			}
		}
		public void RemoveListener(RestoreJobFactoryListener theListener)
		{
			lock (listeners)
			{
				listeners.Remove(theListener);
			}
		}

		public List<RestoreJobStatus> GetJobStatuses()
		{
			List<RestoreJobStatus> ret = new List<RestoreJobStatus>();
			lock (statusesById)
			{
				foreach (string key in statusesById.Keys)
				{
					ret.Add(statusesById[key]);
				}
			}
			return ret;
		}

		public string CreateRestoreJob(Bucket theBucket, BlobKey theCommitBlobKey, BlobKey theTreeBlobKey, string theNodeName, string theDestination, int theDownloadBytesPerSecond, GlacierRetrievalTier theTier, ref FError error)
		{
			RestoreJob restoreJob = new RestoreJob(theBucket, theCommitBlobKey, theTreeBlobKey, theNodeName, theDestination, theDownloadBytesPerSecond, theTier, this);
			string jobUUID = restoreJob.JobUUID;

			string name = "Restoring " + (theNodeName == null ? theBucket.BucketName : theNodeName);

			lock (statusesById)
			{
				// The "Starting" status is stored before Start, so the job is listed at once and
				// the job thread's first status replaces this one rather than being replaced by
				// it.
				statusesById[jobUUID] = new RestoreJobStatus(jobUUID, name, theBucket.BucketStorageType != Selrinor.Bucket.StorageType.S3, theDestination, "Starting", 0, 0, 0, 0, false, 0);
			}
			lock (restoreJobsById)
			{
				// Add throws on a duplicate key; each job gets a new GUID, so keys do not repeat.
				restoreJobsById.Add(jobUUID, restoreJob);
			}

			restoreJob.Start();

			return jobUUID;
		}

		public void RemoveRestoreJob(string theJobUUID)
		{
			lock (restoreJobsById)
			{
				if (restoreJobsById.ContainsKey(theJobUUID))
				{
					// Stop only sets the job's flag; a thread still running keeps going until it
					// checks it.
					restoreJobsById[theJobUUID].Stop();
					restoreJobsById.Remove(theJobUUID);
				}
			}

			lock (statusesById)
			{
				if (statusesById.ContainsKey(theJobUUID))
				{
					statusesById.Remove(theJobUUID);
				}
			}

			// Listeners hear of the removal even when the UUID was unknown.
			List<RestoreJobFactoryListener> listenersCopy = new List<RestoreJobFactoryListener>();
			lock (listeners)
			{
				listenersCopy.AddRange(listeners);
			}
			foreach (RestoreJobFactoryListener listener in listenersCopy)
			{
				listener.RestoreJobFactoryRestoreJobWasRemoved(theJobUUID);
			}
		}

		public string GetRestoreJobErrors(string theJobUUID, ref FError error)
		{
			lock (restoreJobsById)
			{
				if (!restoreJobsById.ContainsKey(theJobUUID))
				{
					// Code -2 marks an unknown job UUID.
					error = new FError(GetErrorDomain(), -2, "restore job " + theJobUUID + " not found");
					return null;
				}
				return restoreJobsById[theJobUUID].GetErrors(ref error);
			}
		}

		public void RestoreJobStatusDidChange(RestoreJobStatus theStatus)
		{
			lock (statusesById)
			{
				// Called on job threads; the newest status for a UUID replaces the older one.
				statusesById[theStatus.JobUUID] = theStatus;
			}

			List<RestoreJobFactoryListener> listenersCopy = new List<RestoreJobFactoryListener>();
			lock (listeners)
			{
				listenersCopy.AddRange(listeners);
			}
			foreach (RestoreJobFactoryListener listener in listenersCopy)
			{
				listener.RestoreJobFactoryRestoreJobStatusDidChange(theStatus);
			}
		}
	}
}
