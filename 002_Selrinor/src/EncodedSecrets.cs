/*
 * Hands out four client secret strings by fixed position in one static array. Each property's
 * index must match the array's order, so inserting an entry shifts every property after it.
 */
namespace Selrinor
{
	public class EncodedSecrets
	{
		static string[] secretsArray = new string[] { "YOUR_AMAZON_DRIVE_CLIENT_SECRET", 
			"YOUR_MSGRAPH_CLIENT_SECRET",
			"YOUR_GOOGLE_CLIENT_SECRET",
			"YOUR_DROPBOX_CLIENT_SECRET",
		};
		
		public static string AmazonDriveClientSecret {
			get {
				return secretsArray[0];
			}
		}
		
		public static string MSGraphClientSecret {
			get {
				return secretsArray[1];
			}
		}
		
		public static string GoogleClientSecret {
			get {
				return secretsArray[2];
			}
		}

		public static string DropboxClientSecret {
			get {
				return secretsArray[3];
			}
		}
	}
}
