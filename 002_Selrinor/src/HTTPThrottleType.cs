/*
 * Chooses between no HTTP throttling, automatic throttling, or a fixed setting.
 */
namespace Selrinor {
    public enum HTTPThrottleType {
        None, Automatic, Fixed
    }
}
