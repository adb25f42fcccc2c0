/*
 * Gives the OAuth scope string for Google Cloud Storage, covering full storage control and the
 * user's email, and the matching error domain.
 */
namespace Selrinor
{
	public class GoogleCloudStorageConstants
	{
		public static string OAuthScope {
			get {
				return "https://www.googleapis.com/auth/devstorage.full_control https://www.googleapis.com/auth/userinfo.email";
			}
		}
		
		public static string ErrorDomain {
			get {
				return "GoogleCloudStorageErrorDomain";
			}
		}
	}
}
