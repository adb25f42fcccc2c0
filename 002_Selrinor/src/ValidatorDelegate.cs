/*
 * Receives the validator's status text each time it changes.
 */
namespace Selrinor {
    public interface ValidatorDelegate {
        void ValidatorStatusDidChange(string theStatus);
    }
}
