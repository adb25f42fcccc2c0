/*
 * Lowercase string identifiers for each storage provider kind, one per public static field,
 * including a local folder and the premium service. Code compares provider type values against
 * these fields.
 */
namespace Selrinor
{
	public class ProviderType
	{
		public static string S3 = "s3";
		public static string B2 = "b2";
		public static string DROPBOX = "dropbox";
		public static string GOOGLE_CLOUD_STORAGE = "googlecloudstorage";
		public static string GOOGLE_DRIVE = "googledrive";
		public static string ONE_DRIVE = "onedrive";
		public static string S3_COMPATIBLE = "s3compatible";
		public static string SHARE_POINT = "sharepoint";
		public static string PCLOUD = "pcloud";
		public static string SFTP = "sftp";
        public static string WASABI = "wasabi";
        public static string FILEBASE = "filebase";
		public static string MEGAS4 = "megas4";
		public static string STORJ = "storj";
		public static string FOLDER = "folder";
		public static string ARQ_PREMIUM = "arqpremium";
	}
}
