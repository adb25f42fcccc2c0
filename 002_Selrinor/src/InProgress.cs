/*
 * Builds the per-target, per-computer "inprogress" cache path under the user library folder and
 * deletes that directory if it exists, logging any removal failure instead of returning it.
 */
using System;
using System.Diagnostics;
using log4net;
using System.Reflection;

namespace Selrinor {
    public class InProgress {
        public static String InProgressDirForTargetUUIDAndComputerUUID(String theTargetUUID, String theComputerUUID) {
            return UserLibrary.GetArqUserLibraryPath() + "/Cache/" + theTargetUUID + "/" + theComputerUUID + "/inprogress";
        }
        public static void RemoveAllBucketCommitterInProgressDirsForTargetUUIDAndComputerUUID(string theTargetUUID, string theComputerUUID) {
            string dir = InProgressDirForTargetUUIDAndComputerUUID(theTargetUUID, theComputerUUID);
            log.Debug("deleting inprogress dir " + dir);
            // The existence check means an absent directory is not treated as an error. A failed
            // removal is only logged, and the caller is never told.
            if (FileManager.SharedFileManager.ItemExistsAtPath(dir)) {
                FError error = null;
                if (!FileManager.SharedFileManager.RemoveItemAtPath(dir, ref error)) {
                    log.Error("error removing " + dir + ": " + error);
                }
            }
        }
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
