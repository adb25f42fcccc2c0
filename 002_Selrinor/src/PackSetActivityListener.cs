/*
 * Receives pack-set progress text and warnings, a finish notice, and is asked whether to abort.
 */
namespace Selrinor {
    public interface PackSetActivityListener {
        void PackSetActivity(string theActivity);
        void PackSetActivityWarning(string theWarning);
        void PackSetActivityDidFinish();
        bool PackSetActivityListenerRequestsAbort();
    }
}
