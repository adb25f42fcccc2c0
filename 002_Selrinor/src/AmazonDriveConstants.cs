/*
 * Exposes fixed strings for Amazon Drive use: an error domain name plus a client id and secret.
 */
namespace Selrinor {
    public class AmazonDriveConstants {
        public static string ErrorDomain { get { return "AmazonDriveErrorDomain"; } }

        public static string ClientId { get { return "YOUR_AMAZON_DRIVE_CLIENT_ID"; } }
        public static string ClientSecret { get { return "YOUR_AMAZON_DRIVE_CLIENT_SECRET"; } }
    }
}
