/*
 * Receives repository progress text and warnings, a finish notice, and is asked whether to abort.
 */
namespace Selrinor {
    public interface RepoActivityListener {
        void RepoActivity(string theActivity);
        void RepoActivityWarning(string theWarning);
        void RepoActivityDidFinish();
        bool RepoActivityListenerRequestsAbort();
    }
}
