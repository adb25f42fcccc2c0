/*
 * Callbacks through which OneDriveTargetVerifier reports success, or failure with its error.
 */
namespace Selrinor
{
	public interface OneDriveTargetVerifierDelegate {
        void OneDriveTargetVerifierDidSucceed(OneDriveTargetVerifier odtv);
        void OneDriveTargetVerifierDidFail(OneDriveTargetVerifier odtv, FError myError);
	}
}
