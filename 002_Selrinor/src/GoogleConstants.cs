/*
 * Provides the Google client id string.
 */
namespace Selrinor
{
	public class GoogleConstants
	{
		public static string ClientId {
			get {
				return "YOUR_GOOGLE_CLIENT_ID";
			}
		}
	}
}
