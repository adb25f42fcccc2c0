/*
 * Carries the inputs for one backup run: a target and a computer UUID fixed at construction, of
 * which only the target can later be replaced, and two options, thin backups and saving upload
 * items to the log, that stay false unless a caller sets them. No member checks its values or
 * reacts to them.
 */
namespace Selrinor {
    using System;

    public class BackupParamSet {

        private Target target;
        private String computerUUID;
        private bool thinBackups;
        private bool saveUploadItemsToLog;

        public BackupParamSet(Target theTarget, String theComputerUUID) {
            this.target = theTarget;
            this.computerUUID = theComputerUUID;
        }

        #region properties
        public Target Target {
            get {
                return this.target;
            }
            set {
                this.target = value;
            }
        }

        public String ComputerUUID {
            get {
                return this.computerUUID;
            }
        }

        public Boolean ThinBackups {
            get {
                return this.thinBackups;
            }
            set {
                this.thinBackups = value;
            }
        }

        public Boolean SaveUploadItemsToLog {
            get {
                return this.saveUploadItemsToLog;
            }
            set {
                this.saveUploadItemsToLog = value;
            }
        }
        #endregion
    }
}
