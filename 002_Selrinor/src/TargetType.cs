/*
 * Backend kinds with explicit, non-contiguous values: 2, 3, 10 and 11 have no member.
 */
namespace Selrinor {
    public enum TargetType {
        AWS = 0,
        SFTP = 1,
        GoogleCloudStorage = 4,
        S3Compatible = 5,
        GoogleDrive = 6,
        Dropbox = 7,
        OneDrive = 8,
        AmazonDrive = 9,
        Local = 12,
        B2 = 13,
        Wasabi = 14,
        SharePoint = 15
    }
}
