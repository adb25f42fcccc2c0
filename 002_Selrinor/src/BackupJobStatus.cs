/*
 * Holds a snapshot of a backup job's progress and timing, and moves it through a binary stream.
 * Write emits the fields in a fixed order and Init reads them back in that same order, so the two
 * must change together. NewBackupJobStatus pairs the private empty constructor with Init and
 * yields null on any read failure. The copy constructor duplicates another snapshot value by
 * value.
 */
using System;
using System.IO;

namespace Selrinor {
    public class BackupJobStatus {
        private BackupWorkerActivityType activityType;
        private ulong scanned;
        private bool scanIsComplete;
        private ulong uploaded;
        private ulong totalToUpload;
        private bool paused;
        private string statusMessage;
        private string currentDirectory;
        private string uploadedMessage;
        private DateTime lastBackupDateUtc;
        private DateTime nextBackupDateUtc;
        private uint errorCount;

        /// <summary>
        /// Returns null rather than a partly filled object when any field fails to read; error is
        /// set by the reader that failed.
        /// </summary>
        public static BackupJobStatus NewBackupJobStatus(Stream stream, ref FError error) {
            return (new BackupJobStatus()).Init(stream, ref error);
        }

        public BackupJobStatus(BackupWorkerActivityType theActivityType, ulong theScanned, bool theScanIsComplete, ulong theUploaded, ulong theTotalToUpload, bool thePaused, string theStatusMessage, string theCurrentDirectory, string theUploadedMessage, DateTime theLastBackupDateUtc, DateTime theNextBackupDateUtc, uint theErrorCount) {
            this.activityType = theActivityType;
            this.scanned = theScanned;
            this.scanIsComplete = theScanIsComplete;
            this.uploaded = theUploaded;
            this.totalToUpload = theTotalToUpload;
            this.paused = thePaused;
            this.statusMessage = theStatusMessage;
            this.currentDirectory = theCurrentDirectory;
            this.uploadedMessage = theUploadedMessage;
            this.lastBackupDateUtc = theLastBackupDateUtc;
            this.nextBackupDateUtc = theNextBackupDateUtc;
            this.errorCount = theErrorCount;
        }

        /// <summary>
        /// Copies each of the twelve values through the public getters.
        /// </summary>
        public BackupJobStatus(BackupJobStatus theStatus) {
            this.activityType = theStatus.ActivityType;
            this.scanned = theStatus.Scanned;
            this.scanIsComplete = theStatus.ScanIsComplete;
            this.uploaded = theStatus.Uploaded;
            this.totalToUpload = theStatus.TotalToUpload;
            this.paused = theStatus.Paused;
            this.statusMessage = theStatus.StatusMessage;
            this.currentDirectory = theStatus.CurrentDirectory;
            this.uploadedMessage = theStatus.UploadedMessage;
            this.lastBackupDateUtc = theStatus.LastBackupDateUtc;
            this.nextBackupDateUtc = theStatus.NextBackupDateUtc;
            this.errorCount = theStatus.ErrorCount;
        }

        /// <summary>
        /// Private, so outside code can get an empty instance only through NewBackupJobStatus,
        /// which fills it with Init straight away.
        /// </summary>
        BackupJobStatus() {
        }


        /// <summary>
        /// Reads in the order Write writes: activity type, scanned count, scan-complete flag,
        /// uploaded and total counts, paused flag, three strings, two dates, then the error count.
        /// Reading stops at the first field that fails and returns null, and the fields read before
        /// it stay assigned on this object.
        /// </summary>
        public BackupJobStatus Init(Stream stream, ref FError error) {
            uint atype = 0;
            if (!IntegerIO.ReadUInt32(ref atype, stream, ref error)
                || !IntegerIO.ReadUInt64(ref this.scanned, stream, ref error)
                || !BooleanIO.Read(ref this.scanIsComplete, stream, ref error)
                || !IntegerIO.ReadUInt64(ref this.uploaded, stream, ref error)
                || !IntegerIO.ReadUInt64(ref this.totalToUpload, stream, ref error)
                || !BooleanIO.Read(ref this.paused, stream, ref error)
                || !StringIO.Read(ref this.statusMessage, stream, ref error)
                || !StringIO.Read(ref this.currentDirectory, stream, ref error)
                || !StringIO.Read(ref this.uploadedMessage, stream, ref error)) {
                return null;
            }
            // The cast keeps whatever number was read, whether or not the enum has a name for it.
            this.activityType = (BackupWorkerActivityType)atype;

            DateTime? ldate = null;
            if (!DateIO.Read(ref ldate, stream, ref error)) {
                return null;
            }
            // A null date from the stream leaves the field at default(DateTime), and Write later
            // emits that default rather than null.
            if (ldate != null) {
                this.lastBackupDateUtc = ldate.Value;
            }

            DateTime? ndate = null;
            if (!DateIO.Read(ref ndate, stream, ref error)) {
                return null;
            }
            if (ndate != null) {
                this.nextBackupDateUtc = ndate.Value;
            }

            if (!IntegerIO.ReadUInt32(ref this.errorCount, stream, ref error)) {
                return null;
            }
            return this;
        }

        public BackupWorkerActivityType ActivityType { get { return this.activityType; } }
        public ulong Scanned { get { return this.scanned; } }
        public bool ScanIsComplete { get { return this.scanIsComplete; } }
        public ulong Uploaded { get { return this.uploaded; } }
        public ulong TotalToUpload { get { return this.totalToUpload; } }
        public bool Paused { get { return this.paused; } }
        public string StatusMessage { get { return this.statusMessage; } }
        public string CurrentDirectory { get { return this.currentDirectory; } }
        public string UploadedMessage { get { return this.uploadedMessage; } }
        public DateTime LastBackupDateUtc { get { return this.lastBackupDateUtc; } }
        public DateTime NextBackupDateUtc { get { return this.nextBackupDateUtc; } }
        public uint ErrorCount { get { return this.errorCount; } }

        /// <summary>
        /// Uses the overloads that take no error argument; the dates are wrapped so they are always
        /// written as non-null values.
        /// </summary>
        public void Write(MemoryStream stream) {
            uint atype = (uint)this.activityType;
            IntegerIO.WriteUInt32(atype, stream);
            IntegerIO.WriteUInt64(this.scanned, stream);
            BooleanIO.Write(this.scanIsComplete, stream);
            IntegerIO.WriteUInt64(this.uploaded, stream);
            IntegerIO.WriteUInt64(this.totalToUpload, stream);
            BooleanIO.Write(this.paused, stream);
            StringIO.Write(this.statusMessage, stream);
            StringIO.Write(this.currentDirectory, stream);
            StringIO.Write(this.uploadedMessage, stream);
            DateIO.Write(new DateTime?(this.lastBackupDateUtc), (Stream)stream);
            DateIO.Write(new DateTime?(this.nextBackupDateUtc), (Stream)stream);
            IntegerIO.WriteUInt32(this.errorCount, stream);
        }

        /// <summary>
        /// Shows only the activity type, the pause flag, the three counters and the status message;
        /// it leaves out the directory and uploaded strings, both dates and the error count.
        /// </summary>
        public override string ToString() {
            return "<BackupJobStatus: activitytype=" + this.activityType
            + ",paused=" + this.paused.ToString()
            + ",scanned=" + this.scanned
            + ",uploaded=" + this.uploaded
            + ",totalToUpload=" + this.totalToUpload
            + ",message=" + this.statusMessage
            + ">";
        }
    }
}
