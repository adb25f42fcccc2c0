/*
 * Lists the backup worker's activities: idle, backup, budget enforcement, object cleanup.
 */
namespace Selrinor {
    public enum BackupWorkerActivityType {
        kBackupWorkerActivityIdle, 
        kBackupWorkerActivityBackup,
        kBackupWorkerActivityBudgetEnforcement,
        kBackupWorkerActivityObjectCleanup,
    }
}
