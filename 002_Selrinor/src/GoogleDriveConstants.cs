/*
 * Gives the Google Drive error domain and the space-separated OAuth scopes for Drive and its app
 * data folder.
 */
namespace Selrinor
{
	public class GoogleDriveConstants
	{
		public static string ErrorDomain {
			get {
				return "GoogleDriveErrorDomain";
			}
		}
		
		public static string OAuthScope {
			get {
				return "https://www.googleapis.com/auth/drive https://www.googleapis.com/auth/drive.appdata https://www.googleapis.com/auth/drive.appfolder";
			}
		}
	}
}
