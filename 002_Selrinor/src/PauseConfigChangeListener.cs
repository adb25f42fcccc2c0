/*
 * Receives the PauseConfig after the pause settings change.
 */
namespace Selrinor {
    public interface PauseConfigChangeListener {
        void PauseConfigDidChange(PauseConfig thePauseConfig);
    }
}
