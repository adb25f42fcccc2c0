/*
 * Supplies the Dropbox error domain string and the Dropbox client id.
 */
namespace Selrinor
{
	public class DropboxConstants
	{
		public static string ErrorDomain {
			get {
				return "DropboxErrorDomain";
			}
		}
		
		public static string ClientId {
			get {
				return "YOUR_DROPBOX_CLIENT_ID";
			}
		}
	}
}
