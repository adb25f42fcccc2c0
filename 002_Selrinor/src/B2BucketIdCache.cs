/*
 * Holds one shared map from bucket name to bucket ID. Reads and writes lock the instance so
 * threads can share it.
 */
using System.Collections.Generic;

namespace Selrinor
{
public class B2BucketIdCache
{
	private static B2BucketIdCache g_cache = new B2BucketIdCache ();

	private Dictionary<string, string> bucketIds = new Dictionary<string, string> ();

	private B2BucketIdCache ()
	{
	}

	public static B2BucketIdCache SharedB2BucketIdCache {
		get {
			return g_cache;
		}
	}

	/// <summary>
	/// Returns null for a name that was never stored, which callers treat as a miss.
	/// </summary>
	public string GetBucketIdForBucketName (string theBucketName)
	{
		lock (this) {
			if (bucketIds.ContainsKey (theBucketName)) {
				return bucketIds [theBucketName];
			}
			return null;
		}
	}

	public void SetBucketIdForBucketName (string theBucketId, string theBucketName)
	{
		lock (this) {
			bucketIds [theBucketName] = theBucketId;
		}
	}
}
}
