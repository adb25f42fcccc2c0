namespace Selrinor
{
	/// <summary>
	/// The app's part of the agent's Bucket: only the storage type that BlobKey (linked from the
	/// agent) names. The rest of Bucket belongs to the agent.
	/// </summary>
	public class Bucket
	{
		public enum StorageType { S3 = 1, Glacier = 2, S3Glacier = 3 };
	}
}
