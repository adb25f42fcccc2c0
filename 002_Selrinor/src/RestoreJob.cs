/*
 * Runs one restore on its own background thread and reports its progress. RestoreMain picks the
 * Glacier, S3 Glacier or standard restorer from the bucket's storage type and whether its region
 * supports Glacier. The job implements all three delegate interfaces, and each callback forwards
 * to one shared private handler that updates the counters and sends a fresh RestoreJobStatus to
 * the listener. Per-path errors are appended to a text file named after the job UUID. Stop only
 * sets a flag, which progress callbacks return to the restorer and which decides at the end
 * whether the job removes itself from RestoreJobFactory or posts a final status.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace Selrinor
{
	public class RestoreJob : StandardRestorerDelegate, GlacierRestorerDelegate, S3GlacierRestorerDelegate
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private Bucket bucket;
		private BlobKey commitBlobKey;
		private string destination;
		private int downloadBytesPerSecond;
		private GlacierRetrievalTier tier;
		private string jobUUID;
		private string jobDescription;
		private RestorerParamSet paramSet;
		private RestoreJobListener listener;
		/// <summary>
		/// Starts true and is cleared only by a failure callback, a false Restore result or an
		/// exception. The standard restorer's Restore result is not used, so for that path the
		/// outcome comes from the DidSucceed and DidFail callbacks.
		/// </summary>
		private bool succeeded;
		private FError myError;
		private string statusDescription;
		private ulong requestedProgress;
		private ulong requestedTotal;
		private ulong transferredProgress;
		private ulong transferredTotal;
		private ulong errorCount;
		private string errorsFilePath;
		private string errorsFileWindowsPath;
		private bool finished;
		/// <summary>
		/// Written by Stop and read by the job thread in RestoreMain and in the callbacks.
		/// </summary>
		private bool cancelRequested;
		public RestoreJob(Bucket theBucket, BlobKey theCommitBlobKey, BlobKey theTreeBlobKey, string theNodeName, string theDestination, int theDownloadBytesPerSecond, GlacierRetrievalTier theTier, RestoreJobListener theListener)
		{
			this.bucket = theBucket;
			this.commitBlobKey = theCommitBlobKey;
			this.destination = theDestination;
			this.downloadBytesPerSecond = theDownloadBytesPerSecond;
			this.tier = theTier;
			this.listener = theListener;

			this.jobUUID = Guid.NewGuid().ToString();
			this.jobDescription = "Restoring " + (theNodeName == null ? theBucket.BucketName : theNodeName);
			// A job UUID u gives "<user library>/log/restore-u-errors.txt". GetErrors reads this
			// path, while the error handler writes through its Windows form.
			this.errorsFilePath = UserLibrary.GetArqUserLibraryPath() + "/log/restore-" + this.jobUUID + "-errors.txt";
			FError err = null;
			this.errorsFileWindowsPath = Strings.GetWindowsPath(this.errorsFilePath, ref err);
			// Only logged. With a null Windows path, each later write to the errors file throws
			// inside its try and is logged instead.
			if (this.errorsFileWindowsPath == null)
			{
				log.Error("failed to make windows path for " + this.errorsFilePath);
			}

			this.succeeded = true;

			this.paramSet = new RestorerParamSet(this.bucket, this.commitBlobKey, theTreeBlobKey, theNodeName, this.destination, (ulong)this.downloadBytesPerSecond, this.tier);
		}

		public string JobUUID
		{
			get
			{
				return this.jobUUID;
			}
		}

		public string GetErrorDomain()
		{
			return "RestoreJobErrorDomain";
		}

		/// <summary>
		/// Returns at once; the restore runs on a background thread, which does not keep the
		/// process alive, and results arrive through the listener.
		/// </summary>
		public void Start()
		{
			Thread thread = new Thread(new ThreadStart(this.RestoreMain));
			thread.IsBackground = true;
			thread.Name = "restore job thread: " + this.jobUUID;
			thread.Start();
		}
		public void Stop()
		{
			cancelRequested = true;
		}
		public string GetErrors(ref FError error)
		{
			using (MemoryStream errorsStream = new MemoryStream())
			{
				if (!FileManager.SharedFileManager.GetContentsOfFile(this.errorsFilePath, errorsStream, ref error))
				{
					return null;
				}

				byte[] buf = errorsStream.ToArray();
				return Encoding.UTF8.GetString(buf);
			}
		}

		/// <summary>
		/// Thread body: runs the restore, turns any escaped exception into myError, then builds the
		/// final status text.
		/// </summary>
		public void RestoreMain()
		{
			log.Debug("Starting restore job");
			try
			{
				AWSRegion region = AWSRegion.GetAWSRegionWithS3Endpoint(bucket.Target.Endpoint);
				// A region not found for the endpoint counts as not supporting Glacier, so such
				// buckets fall through to the standard restorer.
				bool regionSupportsGlacier = region != null && region.SupportsGlacier;
				if (bucket.BucketStorageType == Selrinor.Bucket.StorageType.Glacier && regionSupportsGlacier)
				{
					using (GlacierRestorer restorer = new GlacierRestorer(paramSet, this))
					{
						succeeded = restorer.Restore(ref myError);
					}
				}
				else if (bucket.BucketStorageType == Selrinor.Bucket.StorageType.S3Glacier && regionSupportsGlacier)
				{
					using (S3GlacierRestorer restorer = new S3GlacierRestorer(paramSet, this))
					{
						succeeded = restorer.Restore(ref myError);
					}
				}
				else
				{
					using (StandardRestorer restorer = new StandardRestorer(paramSet, this))
					{
						restorer.Restore();
					}
				}
			}
			catch (Exception ex)
			{
				succeeded = false;
				log.Debug("unexpected exception in RestoreMain: " + ex.ToString());
				myError = new FError(GetErrorDomain(), -1, "unexpected exception in RestoreMain: " + ex.Message);
			}

			FError dummyError = null;
			string windowsDestinationPath = Strings.GetWindowsPath(paramSet.DestinationPath, ref dummyError);
			finished = true;
			// Overwritten below on failure. If the conversion fails, windowsDestinationPath is
			// null and the text ends after "to ".
			statusDescription = "Finished restoring to " + windowsDestinationPath;
			if (!succeeded)
			{
				if (myError == null)
				{
					// Unkonwn error.
					statusDescription = "Error: unknown";
				}
				else
				{
					// Routed through the error handler so the final error lands in the errors
					// file. That handler adds 1 to errorCount and the failure adds 1 more below,
					// so a job with 3 path errors that then fails with an error ends with
					// errorCount 5.
					GlacierRestorerErrorMessageDidOccurForPath(myError.Description, null); // Add to errors file.
					statusDescription = "Error: " + myError.Description;
				}
			}
			log.Debug("background worker: " + statusDescription);

			// Update status.
			if (!succeeded)
			{
				errorCount += 1;
			}

			// A cancelled job sends no final status; it asks the factory to drop it, which also
			// notifies the factory's listeners.
			if (cancelRequested)
			{
				RestoreJobFactory.SharedFactory.RemoveRestoreJob(this.JobUUID);
			}
			else
			{
				listener.RestoreJobStatusDidChange(GetRestoreJobStatus());
			}
		}

		/// <summary>
		/// The methods below only map each restorer's callback names onto the shared private
		/// handlers.
		/// </summary>
		public bool StandardRestorerMessageDidChange(string msg)
		{
			return this.RestorerMessageDidChange(msg);
		}
		public bool StandardRestorerFileBytesRestoredDidChange(ulong transferred)
		{
			return this.RestorerBytesTransferredDidChange(transferred);
		}
		public bool StandardRestorerTotalFileBytesToRestoreDidChange(ulong total)
		{
			return this.RestorerTotalBytesToTransferDidChange(total);
		}
		public bool StandardRestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath)
		{
			return this.RestorerErrorMessageDidOccurForPath(theErrorMessage, thePath);
		}
		public void StandardRestorerDidSucceed()
		{
			this.RestorerDidSucceed();
		}
		public void StandardRestorerDidFail(FError theError)
		{
			this.RestorerDidFail(theError);
		}

		// S3GlacierRestorerDelegate
		public bool S3GlacierRestorerMessageDidChange(string msg)
		{
			return this.RestorerMessageDidChange(msg);
		}
		public bool S3GlacierRestorerBytesRequestedDidChange(ulong requested)
		{
			return this.RestorerBytesRequestedDidChange(requested);
		}
		public bool S3GlacierRestorerTotalBytesToRequestDidChange(ulong maxRequested)
		{
			return this.RestorerTotalBytesToRequestDidChange(maxRequested);
		}
		public bool S3GlacierRestorerDidFinishRequesting()
		{
			return this.RestorerDidFinishRequesting();
		}
		public bool S3GlacierRestorerBytesTransferredDidChange(ulong transferred)
		{
			return this.RestorerBytesTransferredDidChange(transferred);
		}
		public bool S3GlacierRestorerTotalBytesToTransferDidChange(ulong total)
		{
			return this.RestorerTotalBytesToTransferDidChange(total);
		}
		public bool S3GlacierRestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath)
		{
			return this.RestorerErrorMessageDidOccurForPath(theErrorMessage, thePath);
		}
		public void S3GlacierRestorerDidSucceed()
		{
			this.RestorerDidSucceed();
		}
		public void S3GlacierRestorerDidFail(FError theError)
		{
			this.RestorerDidFail(theError);
		}

		// GlacierRestorerDelegate
		public bool GlacierRestorerMessageDidChange(string msg)
		{
			return this.RestorerMessageDidChange(msg);
		}
		public bool GlacierRestorerBytesRequestedDidChange(ulong requested)
		{
			return this.RestorerBytesRequestedDidChange(requested);
		}
		public bool GlacierRestorerTotalBytesToRequestDidChange(ulong maxRequested)
		{
			return this.RestorerTotalBytesToRequestDidChange(maxRequested);
		}
		public bool GlacierRestorerDidFinishRequesting()
		{
			return this.RestorerDidFinishRequesting();
		}
		public bool GlacierRestorerBytesTransferredDidChange(ulong transferred)
		{
			return this.RestorerBytesTransferredDidChange(transferred);
		}
		public bool GlacierRestorerTotalBytesToTransferDidChange(ulong total)
		{
			return this.RestorerTotalBytesToTransferDidChange(total);
		}
		public bool GlacierRestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath)
		{
			return this.RestorerErrorMessageDidOccurForPath(theErrorMessage, thePath);
		}
		public void GlacierRestorerDidSucceed()
		{
			this.RestorerDidSucceed();
		}
		public void GlacierRestorerDidFail(FError theError)
		{
			this.RestorerDidFail(theError);
		}

		// Can be called from any background thread.
		private bool RestorerMessageDidChange(string msg)
		{
			// Each handler stores its value, posts a status unless cancellation was requested, and
			// returns the cancel flag to the calling restorer.
			statusDescription = msg;
			if (!cancelRequested)
			{
				listener.RestoreJobStatusDidChange(GetRestoreJobStatus());
			}
			return cancelRequested;
		}
		private bool RestorerBytesRequestedDidChange(ulong theBytesRequested)
		{
			requestedProgress = theBytesRequested;
			if (!cancelRequested)
			{
				listener.RestoreJobStatusDidChange(GetRestoreJobStatus());
			}
			return cancelRequested;
		}
		private bool RestorerTotalBytesToRequestDidChange(ulong theTotalBytesToRequest)
		{
			requestedTotal = theTotalBytesToRequest;
			if (!cancelRequested)
			{
				listener.RestoreJobStatusDidChange(GetRestoreJobStatus());
			}
			return cancelRequested;
		}
		private bool RestorerDidFinishRequesting()
		{
			// Makes requested progress equal the total so it reads as complete. It posts no status
			// of its own, so the change shows with the next update.
			requestedTotal = requestedProgress; // Done requesting.
			return cancelRequested;
		}
		private bool RestorerBytesTransferredDidChange(ulong transferred)
		{
			transferredProgress = transferred;
			if (!cancelRequested)
			{
				listener.RestoreJobStatusDidChange(GetRestoreJobStatus());
			}
			return cancelRequested;
		}
		private bool RestorerTotalBytesToTransferDidChange(ulong total)
		{
			transferredTotal = total;
			if (!cancelRequested)
			{
				listener.RestoreJobStatusDidChange(GetRestoreJobStatus());
			}
			return cancelRequested;
		}
		private bool RestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath)
		{
			// Write to errors file.
			errorCount += 1;
			// Newlines become spaces so each error stays on one line; "disk\r\nfull" becomes "disk
			// full".
			theErrorMessage = theErrorMessage.Replace("\r\n", " ");
			theErrorMessage = theErrorMessage.Replace("\n", " ");
			// A null path leaves the first field empty, as for the job-level error from
			// RestoreMain; a failed conversion falls back to the raw path.
			string windowsPath = "";
			if (thePath != null)
			{
				FError error = null;
				windowsPath = Strings.GetWindowsPath(thePath, ref error);
				if (windowsPath == null)
				{
					log.Error("failed to make windows path for " + thePath + ": " + error);
					windowsPath = thePath;
				}
			}
			try
			{
				// Opens the file in append mode on each call, so each error adds one
				// "path,message" line and earlier lines are kept. A write failure is only logged;
				// errorCount has already been raised.
				using (StreamWriter sw = new StreamWriter(errorsFileWindowsPath, true /* append */))
				{
					sw.Write(windowsPath);
					sw.Write(",");
					sw.Write(theErrorMessage);
					sw.WriteLine();
					sw.Flush();
					sw.Close();
				}
			}
			catch (Exception ex)
			{
				log.Error("failed to write to restore errors file " + errorsFileWindowsPath + ": " + ex.Message);
			}
			return cancelRequested;
		}
		private void RestorerDidSucceed()
		{
			this.succeeded = true;
		}
		private void RestorerDidFail(FError theError)
		{
			this.succeeded = false;
			this.myError = theError;
		}
		private RestoreJobStatus GetRestoreJobStatus()
		{
			// Snapshot of the current counters; the third argument is true for every storage type
			// other than S3.
			return new RestoreJobStatus(this.jobUUID, this.jobDescription, this.bucket.BucketStorageType != Selrinor.Bucket.StorageType.S3 ,this.destination, this.statusDescription, this.requestedProgress, this.requestedTotal, this.transferredProgress, this.transferredTotal, this.finished, this.errorCount);
		}
	}
}
