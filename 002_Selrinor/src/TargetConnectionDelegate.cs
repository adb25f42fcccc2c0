/*
 * Asked after a transient error, given by ref, whether to retry the connection.
 */
namespace Selrinor {
    public interface TargetConnectionDelegate {
        bool TargetConnectionShouldRetryOnTransientError(ref FError error);
    }
}
