/*
 * Supplies client IDs and OAuth scope strings as static properties. Scope strings hold
 * space-separated scopes, and the Cloud Storage scope is read from GoogleCloudStorageConstants, so
 * both classes return the same value.
 */
namespace Selrinor;

public class GoogleConstants {
    public static string GoogleDriveClientId => "GOOGLE_DRIVE_CLIENT_ID_PLACEHOLDER";
    public static string GoogleDriveClientIdWebJuly2024 => "GOOGLE_DRIVE_CLIENT_ID_WEB_JULY_2024_PLACEHOLDER";
    public static string GoogleCloudStorageClientId => "GOOGLE_CLOUD_STORAGE_CLIENT_ID_PLACEHOLDER";
    public static string GoogleDriveOAuthScope => "https://www.googleapis.com/auth/userinfo.email https://www.googleapis.com/auth/drive.file https://www.googleapis.com/auth/drive.appdata https://www.googleapis.com/auth/drive.appfolder";
    public static string GoogleCloudStorageOAuthScope => GoogleCloudStorageConstants.OAuthScope;
}
