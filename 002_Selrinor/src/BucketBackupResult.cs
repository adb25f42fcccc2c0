/*
 * Holds one bucket's backup outcome as read-only values: the bucket, its UTC start and end times,
 * the counts scanned and uploaded, and its error count. BackupWorker creates one per finished
 * bucket and passes the list to the email sent after the job.
 */
using System;

namespace Selrinor
{
	public class BucketBackupResult
	{
		Bucket bucket;
		DateTime startDateUtc;
		DateTime endDateUtc;
		ulong scanned;
		ulong uploaded;
		int errorCount;

		public BucketBackupResult(Bucket theBucket, DateTime theStartDateUtc, DateTime theEndDateUtc, ulong theScanned, ulong theUploaded, int theErrorCount) {
			bucket = theBucket;
			startDateUtc = theStartDateUtc;
			endDateUtc = theEndDateUtc;
			scanned = theScanned;
			uploaded = theUploaded;
			errorCount = theErrorCount;
		}

		public Bucket Bucket {
			get {
				return bucket;
			}
		}
		public DateTime StartDateUtc {
			get {
				return startDateUtc;
			}
		}
		public DateTime EndDateUtc {
			get {
				return endDateUtc;
			}
		}
		public ulong Scanned {
			get {
				return scanned;
			}
		}
		public ulong Uploaded {
			get {
				return uploaded;
			}
		}
		public int ErrorCount {
			get {
				return errorCount;
			}
		}
	}
}
