/*
 * Told when a restore job's status changes, or when a job, identified by UUID, is removed.
 */
namespace Selrinor {
    public interface RestoreJobFactoryListener {
        void RestoreJobFactoryRestoreJobStatusDidChange(RestoreJobStatus theStatus);
        void RestoreJobFactoryRestoreJobWasRemoved(string theJobUUID);
    }
}
