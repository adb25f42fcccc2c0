/*
 * Removes one computer's backup data from a target on a background thread and logs the outcome
 * instead of returning it. Start launches the thread. DeleteMain runs the deletion and logs
 * success or the error. DeleteBackupSet opens a connection and removes two folders in turn,
 * passing this object as the connection's delegate so it is asked about retries.
 */
using System;
using System.Reflection;
using System.Threading;
using log4net;

namespace Selrinor
{
    /// <summary>
    /// Run the actual deletion in a background thread because can be a long-running process.
    /// </summary>

    public class BackupSetDeleteJob : TargetConnectionDelegate
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Target and computer UUID are fixed at construction; success and myError are written only
        /// by DeleteMain on the worker thread.
        /// </summary>
        Target target;
        string computerUUID;
        bool success;
        FError myError;
        public BackupSetDeleteJob(Target theTarget, string theComputerUUID)
        {
            target = theTarget;
            computerUUID = theComputerUUID;
        }

        public void Start()
        {
            Thread thread = new Thread(DeleteMain);
            // A background thread does not keep the process alive, so exiting mid-deletion
            // abandons the work.
            thread.IsBackground = true;
            thread.Name = "backup set delete thread";
            thread.Start();
        }

        public void DeleteMain()
        {
            success = DeleteBackupSet(ref myError);
            if (!success)
            {
                log.Error("error deleting backup set: " + myError.ToString());
            }
            else
            {
                log.Info("deleted backup set for target " + target + ", computer " + computerUUID);
            }
        }

        private bool DeleteBackupSet(ref FError error)
        {
            try
            {
                TargetConnection tc = TargetConnection.NewTargetConnection(target, ref error);
                if (tc == null)
                {
                    return false;
                }
                // The live folder is removed before the glacier folder; if the first removal fails
                // the method returns and the second is not attempted. Example: endpoint path /b
                // and UUID X remove /b/X, then /b/glacier/X.
                string uuidPath = Uris.GetPath(target.Endpoint) + "/" + computerUUID;
                if (!tc.RemoveItem(uuidPath, this, ref error))
                {
                    return false;
                }
                string archivedComputerPath = Uris.GetPath(target.Endpoint) + "/glacier/" + computerUUID;
                if (!tc.RemoveItem(archivedComputerPath, this, ref error))
                {
                    return false;
                }
                return true;
            }
            catch (Exception e)
            {
                log.Error("unexpected exception in DeleteBackupSet: " + e);
                // Any exception becomes an FError with code -1, so DeleteMain logs it the same way
                // as a connection or removal failure.
                error = new FError("BackupSetDeleteJobErrorDomain", -1, e.Message);
                return false;
            }
        }

        public bool TargetConnectionShouldRetryOnTransientError(ref FError error)
        {
            // Answers the connection's query: transient errors are always retried, with no limit
            // set here.
            return true;
        }
    }
}
