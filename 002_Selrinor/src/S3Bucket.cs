namespace Selrinor
{
	/// <summary>
	/// An S3 bucket with possibly an AWS region name.
	/// </summary>
	public class S3Bucket
	{
		private string s3BucketName;
		private string awsRegionName;

		/// <summary>
		/// Stores both names as given, without checking them.
		/// </summary>
		public S3Bucket (string theS3BucketName, string theAWSRegionName)
		{
			this.s3BucketName = theS3BucketName;
			this.awsRegionName = theAWSRegionName;
		}
			
		public string S3BucketName {
			get {
				return this.s3BucketName;
			}
		}

		public string AWSRegionName {
			get {
				return this.awsRegionName;
			}
		}
	}
}
