/*
 * Supplies an OAuth scope string holding two space-separated scopes, and an error domain name.
 */
namespace Selrinor;

public class GoogleCloudStorageConstants {
    public static string OAuthScope => "https://www.googleapis.com/auth/devstorage.full_control https://www.googleapis.com/auth/userinfo.email";

    public static string ErrorDomain => "GoogleCloudStorageErrorDomain";
}
