/*
 * Builds the list of backup sets stored on a target and deletes one of them. Listing opens a
 * connection to the target, asks it for computer UUIDs, reads and parses each computer's user and
 * computer XML, and wraps every UUID in a BackupSet, sorted by its string form. Deleting first
 * updates the shared AppConfig and then starts a BackupSetDeleteJob to remove the data.
 */
using log4net;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Selrinor
{
    public class BackupSetFactory
    {
        /// <summary>
        /// Returns null with error set if the connection or the UUID listing fails; a failure to
        /// read or parse one computer's info is only logged and never stops the listing.
        /// </summary>
        public static List<BackupSet> GetAllBackupSetsForTarget(Target theTarget, TargetConnectionDelegate theTCD, ref FError error)
        {
            List<BackupSet> ret = new List<BackupSet>();
            TargetConnection conn = TargetConnection.NewTargetConnection(theTarget, ref error);
            if (conn == null)
            {
                return null;
            }

            List<string> computerUUIDs = conn.GetComputerUUIDs(theTCD, ref error);
            if (computerUUIDs == null)
            {
                return null;
            }

            foreach (string computerUUID in computerUUIDs)
            {
                // Each computer gets its own error variable, so its failure never reaches the
                // caller's error.
                FError err = null;
                UserAndComputer uc = null;
                byte[] ucData = conn.GetComputerInfo(computerUUID, theTCD, ref err);
                if (ucData == null)
                {
                    log.Debug("unable to read " + computerUUID + " (skipping): " + err);
                }
                else
                {
                    uc = new UserAndComputer().InitWithXMLData(ucData, ref err);
                    if (uc == null)
                    {
                        log.Error("error parsing UserAndComputer data " + ucData + ": " + err);
                    }
                }

                // The set is added even when uc is null, so a computer whose info can't be read or
                // parsed still appears in the list.
                BackupSet bs = new BackupSet(theTarget, computerUUID, uc);
                ret.Add(bs);
            }

            // Sets are ordered by each BackupSet's ToString text, not by UUID.
            ret = ret.OrderBy(o => o.ToString()).ToList();
            return ret;
        }

        /// <summary>
        /// Returns false without starting the job if the config update fails.
        /// </summary>
        public static bool DeleteBackupSet(Target theTarget, string computerUUID, ref FError error)
        {
            // Remove the computerUUID from the AppConfig.
            if (!(AppConfig.Shared.RemoveComputerUUIDForTargetUUID(theTarget.UUID, ref error)))
            {
                return false;
            }

            // Start a job to actually delete the target data.
            BackupSetDeleteJob job = new BackupSetDeleteJob(theTarget, computerUUID);
            job.Start();

            return true;
        }

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
