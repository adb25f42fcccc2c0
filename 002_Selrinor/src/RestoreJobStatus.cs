/*
 * Holds a restore job's progress snapshot and serializes it to and from a binary stream with a
 * fixed field order. Instances come either from the public constructor, with every value supplied,
 * or from NewRestoreJobStatus, which reads the stream into a blank object through Init. Init and
 * Write must list the fields in the same order and with the same encodings, or every field after
 * the first mismatch is misread.
 */
using System.IO;

namespace Selrinor
{
	/// <summary>
	/// Represents the status of a restore job.
	/// </summary>
	public class RestoreJobStatus
	{
		private string jobUUID;
		private string jobDescription;
		private bool isGlacier;
		private string destinationPath;
		private string statusDescription;
		/// <summary>
		/// Requested and restored counts are kept as separate progress/total pairs of unsigned
		/// 64-bit values.
		/// </summary>
		private ulong requestedProgress;
		private ulong requestedTotal;
		private ulong restoredProgress;
		private ulong restoredTotal;
		private bool finished;
		private ulong errorCount;

		/// <summary>
		/// Returns null if any field fails to read, with error set by the failing reader.
		/// </summary>
		public static RestoreJobStatus NewRestoreJobStatus(Stream stream, ref FError error) {
			RestoreJobStatus status = new RestoreJobStatus();
			return status.Init(stream, ref error);
		}

		/// <summary>
		/// Builds a status in memory; every field is supplied and nothing is read or validated.
		/// </summary>
		public RestoreJobStatus(
			string theJobUUID,
			string theJobDescription,
			bool theIsGlacier,
			string theDestinationPath,
			string theStatusDescription,
			ulong theRequestedProgress,
			ulong theRequestedTotal,
			ulong theRestoredProgress,
			ulong theRestoredTotal,
			bool theFinished,
			ulong theErrorCount) {
			this.jobUUID = theJobUUID;
			this.jobDescription = theJobDescription;
			this.isGlacier = theIsGlacier;
			this.destinationPath = theDestinationPath;
			this.statusDescription = theStatusDescription;
			this.requestedProgress = theRequestedProgress;
			this.requestedTotal = theRequestedTotal;
			this.restoredProgress = theRestoredProgress;
			this.restoredTotal = theRestoredTotal;
			this.finished = theFinished;
			this.errorCount = theErrorCount;
		}

		/// <summary>
		/// Leaves all fields at their defaults until Init fills them, and is reachable only through
		/// NewRestoreJobStatus.
		/// </summary>
		private RestoreJobStatus() {
		}

		private RestoreJobStatus Init(Stream stream, ref FError error) {
			// The || chain stops at the first failed read, so later fields are not attempted and
			// the partly filled object is discarded.
			if (!StringIO.Read(ref this.jobUUID, stream, ref error)
				|| !StringIO.Read(ref this.jobDescription, stream, ref error)
				|| !BooleanIO.Read(ref this.isGlacier, stream, ref error)
				|| !StringIO.Read(ref this.destinationPath, stream, ref error)
				|| !StringIO.Read(ref this.statusDescription, stream, ref error)
				|| !IntegerIO.ReadUInt64(ref this.requestedProgress, stream, ref error)
				|| !IntegerIO.ReadUInt64(ref this.requestedTotal, stream, ref error)
				|| !IntegerIO.ReadUInt64(ref this.restoredProgress, stream, ref error)
				|| !IntegerIO.ReadUInt64(ref this.restoredTotal, stream, ref error)
				|| !BooleanIO.Read(ref this.finished, stream, ref error)
				|| !IntegerIO.ReadUInt64(ref this.errorCount, stream, ref error)
			) {
				return null;
			}

			return this;
		}

		public string JobUUID {
			get {
				return this.jobUUID;
			}
		}
		public string JobDescription {
			get {
				return this.jobDescription;
			}
		}
		public bool IsGlacier {
			get {
				return this.isGlacier;
			}
		}
		public string DestinationPath {
			get {
				return this.destinationPath;
			}
		}
		public string StatusDescription {
			get {
				return this.statusDescription;
			}
		}
		public ulong RequestedProgress {
			get {
				return this.requestedProgress;
			}
		}
		public ulong RequestedTotal {
			get {
				return this.requestedTotal;
			}
		}
		public ulong RestoredProgress {
			get {
				return this.restoredProgress;
			}
		}
		public ulong RestoredTotal {
			get {
				return this.restoredTotal;
			}
		}
		public bool Finished {
			get {
				return this.finished;
			}
		}
		public ulong ErrorCount {
			get {
				return this.errorCount;
			}
		}

		/// <summary>
		/// Writes the eleven fields in the order Init reads them: strings through StringIO, flags
		/// through BooleanIO and counters as UInt64.
		/// </summary>
		public void Write(MemoryStream stream) {
			StringIO.Write(this.jobUUID, stream);
			StringIO.Write(this.jobDescription, stream);
			BooleanIO.Write(this.isGlacier, stream);
			StringIO.Write(this.destinationPath, stream);
			StringIO.Write(this.statusDescription, stream);
			IntegerIO.WriteUInt64(this.requestedProgress, stream);
			IntegerIO.WriteUInt64(this.requestedTotal, stream);
			IntegerIO.WriteUInt64(this.restoredProgress, stream);
			IntegerIO.WriteUInt64(this.restoredTotal, stream);
			BooleanIO.Write(this.finished, stream);
			IntegerIO.WriteUInt64(this.errorCount, stream);
		}

		public override string ToString()
		{
			// Only the UUID, glacier flag, status text and the two progress pairs appear; the
			// description, destination, finished flag and error count are left out.
			return "<RestoreJobStatus: " + JobUUID + ", glacier=" + IsGlacier + ", " + StatusDescription + ", requested " + RequestedProgress + " of " + RequestedTotal + ", restored " + RestoredProgress + " of " + RestoredTotal + ">";
		}
	}
}
