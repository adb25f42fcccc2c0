/*
 * Holds client secret strings in one private static array and exposes each through a read-only
 * static property at a fixed index.
 */
#pragma warning disable CA2211 // Non-constant fields should not be visible
namespace Selrinor;

public class EncodedSecrets {
    /// <summary>
    /// The field is static and not readonly, so code inside the class could reassign it. Each
    /// property below reads a fixed index, so inserting or removing an entry in the middle would
    /// shift every later property onto a different string.
    /// </summary>
    private static string[] secretsArray = new[] {
        "AMAZON_DRIVE_CLIENT_SECRET_PLACEHOLDER", // AMAZON_DRIVE_CLIENT_SECRET
        "MS_GRAPH_CLIENT_SECRET_PLACEHOLDER", // MS_GRAPH_CLIENT_SECRET
        "GOOGLE_DRIVE_CLIENT_SECRET_PLACEHOLDER", // GOOGLE_DRIVE_CLIENT_SECRET
        "DROPBOX_CLIENT_SECRET_PLACEHOLDER", // DROPBOX_CLIENT_SECRET
        "GOOGLE_CLOUD_STORAGE_CLIENT_SECRET_PLACEHOLDER", // GOOGLE_CLOUD_STORAGE_CLIENT_SECRET
        "PCLOUD_CLIENT_SECRET_PLACEHOLDER", // PCLOUD_CLIENT_SECRET
        "GOOGLE_DRIVE_CLIENT_SECRET_WEB_JULY_2024_PLACEHOLDER", // GOOGLE_DRIVE_CLIENT_SECRET_WEB_JULY_2024
        "ONEDRIVE_CLIENT_SECRET_PLACEHOLDER" // ONEDRIVE_CLIENT_SECRET
    };

    /// <summary>
    /// The indexes 0 to 7 follow the order of the array entries above.
    /// </summary>
    public static string AmazonDriveClientSecret => secretsArray[0];
    /// <summary>
    /// Each property returns the array element at the time of the call, with no caching.
    /// </summary>
    public static string MSGraphClientSecret => secretsArray[1];
    public static string GoogleDriveClientSecret => secretsArray[2];
    public static string DropboxClientSecret => secretsArray[3];
    public static string GoogleCloudStorageClientSecret => secretsArray[4];
    public static string PCloudClientSecret => secretsArray[5];
    public static string GoogleDriveClientSecretWebJuly2024 => secretsArray[6];
    public static string OneDriveClientSecret => secretsArray[7];
}
