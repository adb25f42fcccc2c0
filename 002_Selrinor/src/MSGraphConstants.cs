/*
 * Supplies the Microsoft Graph error domain, the space-separated OAuth scopes for file read-write,
 * user profile and offline access, and the client id.
 */
namespace Selrinor
{
	public class MSGraphConstants
	{
		public static string ErrorDomain {
			get {
				return "MSGraphErrorDomain";
			}
		}
		
		public static string OAuthScope {
			get {
				return "Files.ReadWrite Files.ReadWrite.All User.Read offline_access";
			}
		}
		
		public static string ClientId {
			get {
				return "YOUR_MSGRAPH_CLIENT_ID";
			}
		}
	}
}
