/*
 * Receives the new RestoreJobStatus whenever a restore job's status changes.
 */
namespace Selrinor {
    public interface RestoreJobListener {
        void RestoreJobStatusDidChange(RestoreJobStatus stat);
    }
}
