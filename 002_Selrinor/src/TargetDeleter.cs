/*
 * Deletes a target's stored backup data by removing two fixed top-level folders through a
 * TargetConnection, and only Google Drive targets are accepted.
 */
namespace Selrinor {
    /**
     * Does its best to remove all data stored for a Target in its destination.
     */
    public class TargetDeleter {
        public TargetDeleter() {
        }
        public string GetErrorDomain() {
            return "TargetDeleterErrorDomain";
        }
        /// <summary>
        /// Any other type gets code -1. The "/appdata" folder is removed first and the root-level
        /// folder second, and a failure stops the sequence, so the second removal runs only after
        /// the first succeeds. No TargetConnectionDelegate is passed to either call.
        /// </summary>
        public bool DeleteTarget(Target theTarget, ref FError error) {
            if (theTarget.TargetType != TargetType.GoogleDrive) {
                error = new FError(this.GetErrorDomain(), -1, "invalid target type -- must be Google Drive");
                return false;
            }
            TargetConnection tc = TargetConnection.NewTargetConnection(theTarget, ref error);
            if (tc == null) {
                return false;
            }
            if (!tc.RemoveItem("/appdata/Arq Backup Data", null, ref error)) {
                return false;
            }
            if (!tc.RemoveItem("/Arq Backup Data", null, ref error)) {
                return false;
            }
            return true;
        }
    }
}
