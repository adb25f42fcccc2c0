/*
 * Runs Backblaze B2 operations for one key id and key: bucket listing, directory listing, ranged
 * download, upload and delete. Each operation is a B2Operation lambda passed to Execute. Execute
 * takes a pooled account authorization from B2ConfigFactory and runs the lambda. It gives the
 * authorization back unless the failure was a 401, and it sleeps and retries on 401s and transient
 * errors. Lambdas make their API calls through PostOnce and leave results in captured locals,
 * which the outer method returns only when Execute succeeds. Bucket names become ids through
 * GetBucketId, which checks B2BucketIdCache first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
/// <summary>
/// Backblaze B2 over its native API (b2api/v1) for one application key. Paths take the form
/// /bucketName/fileName. Each call acquires an account authorization from B2ConfigFactory and is
/// retried like B2FolderLister does: transient errors and 401s, at least MinimumRetries times
/// before the TargetConnectionDelegate is asked.
/// </summary>
public class B2
{
	private static readonly log4net.ILog log = log4net.LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

	/// <summary>
	/// Public so that B2ConfigFactory applies the same threshold when it retries authorization.
	/// </summary>
	public const int MinimumRetries = 5;
	/// <summary>
	/// Delays used when the server gives no hint: 500, 750, 1125, 1687.5, 2531.25 and 3796.875 ms,
	/// then 5000 ms from there on.
	/// </summary>
	private const double INITIAL_RETRY_SLEEP_MILLIS = 500d;
	private const double RETRY_SLEEP_GROWTH_FACTOR = 1.5;
	private const double MAX_RETRY_SLEEP = 5000d;

	/// <summary>
	/// Returns true on success or sets error; Execute may call it several times, so each call must
	/// redo its work from the start.
	/// </summary>
	private delegate bool B2Operation (B2Config theB2Config, ref FError error);

	private string keyId;
	private string key;

	public static string GetErrorDomain ()
	{
		return B2Constants.ErrorDomain;
	}

	public static string GetArqUserAgent ()
	{
		return "SelrinorAgent/" + Assembly.GetExecutingAssembly ().GetName ().Version;
	}

	public B2 (string theKeyId, string theKey)
	{
		keyId = theKeyId;
		key = theKey;
	}

	public List<B2Bucket> GetBuckets (TargetConnectionDelegate theTCD, ref FError error)
	{
		List<B2Bucket> ret = null;
		// ret is assigned inside the lambda, so a retried call builds a new list instead of
		// appending to a partial one.
		bool ok = Execute ((B2Config b2c, ref FError e) => {
			Dictionary<string, object> parms = new Dictionary<string, object> ();
			parms.Add ("accountId", b2c.AccountId);
			// A key restricted to one bucket may only list that bucket.
			if (b2c.AllowedBucketId != null) {
				parms.Add ("bucketId", b2c.AllowedBucketId);
			}
			JToken response = PostOnce (b2c, "b2_list_buckets", parms, ref e);
			if (response == null) {
				return false;
			}
			ret = new List<B2Bucket> ();
			foreach (JToken bucket in response ["buckets"]) {
				ret.Add (new B2Bucket (bucket));
			}
			return true;
		}, theTCD, ref error);
		return ok ? ret : null;
	}

	/// <summary>
	/// Lists a directory; "/" lists the buckets (RemoteFS finds "/bucketName" there), "/bucketName"
	/// lists the top of the bucket.
	/// </summary>
	public Dictionary<string, Item> GetItemsByName (string thePath, TargetConnectionDelegate theTCD, ref FError error)
	{
		// Only the exact string "/" lists buckets; each becomes a directory item keyed by its
		// bucket name.
		if (thePath.Equals ("/")) {
			List<B2Bucket> buckets = GetBuckets (theTCD, ref error);
			if (buckets == null) {
				return null;
			}
			Dictionary<string, Item> ret = new Dictionary<string, Item> ();
			foreach (B2Bucket bucket in buckets) {
				ret [bucket.BucketName] = new Item () { Name = bucket.BucketName, IsDirectory = true };
			}
			return ret;
		}
		string bucketName = null;
		string fileName = null;
		if (!SplitPath (thePath, ref bucketName, ref fileName, ref error)) {
			return null;
		}
		string bucketId = GetBucketId (bucketName, theTCD, ref error);
		if (bucketId == null) {
			return null;
		}
		// The lister gets the file-name part with a leading slash: "/bucket/a/b" lists "/a/b", and
		// "/bucket" lists "/".
		B2FolderLister lister = new B2FolderLister (keyId, key, bucketId, "/" + fileName);
		return lister.GetItemsByName (theTCD, ref error);
	}

	public bool GetContentsOfRangeOfFile (string thePath, long offset, long length, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
	{
		B2DownloadFileRequest request = new B2DownloadFileRequest (keyId, key, thePath, offset, length, theOutBuffer, theDTD);
		return request.DownloadFile (theTCD, ref error);
	}

	/// <summary>
	/// Uploads length bytes of stream from offset with b2_get_upload_url and b2_upload_file. Each
	/// try gets a new upload URL, as the service asks after a failed upload.
	/// </summary>
	public Item CreateFile (MemoryStream stream, long offset, long length, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
	{
		string bucketName = null;
		string fileName = null;
		if (!SplitPath (thePath, ref bucketName, ref fileName, ref error)) {
			return null;
		}
		string bucketId = GetBucketId (bucketName, theTCD, ref error);
		if (bucketId == null) {
			return null;
		}
		// Hashed once over the same byte range before any try, so every retry reuses it as the
		// X-Bz-Content-Sha1 header and the item's checksum.
		string sha1 = Strings.HexStringWithBytes (SHA1Hash.ComputeHash (stream, offset, length));
		Item ret = null;
		bool ok = Execute ((B2Config b2c, ref FError e) => {
			JToken uploadUrl = PostOnce (b2c, "b2_get_upload_url", new Dictionary<string, object> () { { "bucketId", bucketId } }, ref e);
			if (uploadUrl == null) {
				return false;
			}
			HTTPConnection conn = new HTTPConnection (new Uri (uploadUrl.Value<string> ("uploadUrl")), "POST");
			conn.SetRequestHeader ("User-Agent", GetArqUserAgent ());
			// The upload call uses the token that came with this upload URL, not the account token
			// from B2Config.
			conn.SetRequestHeader ("Authorization", uploadUrl.Value<string> ("authorizationToken"));
			conn.SetRequestHeader ("X-Bz-File-Name", EncodeFileName (fileName));
			conn.SetRequestHeader ("Content-Type", "application/octet-stream");
			conn.SetRequestHeader ("X-Bz-Content-Sha1", sha1);
			using (MemoryStream responseBodyStream = new MemoryStream ()) {
				if (!conn.ExecuteRequest (stream, offset, length, responseBodyStream, theDTD, ref e)) {
					return false;
				}
				// Non-200 replies become an FError through B2ErrorResult, which Execute then
				// checks for 401 or a transient error.
				if (conn.ResponseCode != 200) {
					e = new B2ErrorResult (conn, responseBodyStream).Error;
					return false;
				}
				try {
					JToken jo = JToken.Parse (Encoding.UTF8.GetString (responseBodyStream.ToArray ()));
					ret = new Item ();
					ret.ItemId = jo.Value<string> ("fileId");
					ret.Name = Strings.GetLastPathComponent (fileName);
					ret.IsDirectory = false;
					// The size comes from the uploaded length, not from the reply.
					ret.FileSize = (ulong)length;
					// uploadTimestamp is in milliseconds and integer division drops the rest:
					// 12345 becomes 12 seconds.
					ret.UtcFileLastModified = Dates.UtcDateWithTimeIntervalSince1970 (jo.Value<long> ("uploadTimestamp") / 1000);
					ret.Checksum = "sha1:" + sha1;
					return true;
				} catch (Exception ex) {
					e = new FError (GetErrorDomain (), -1, "error parsing b2_upload_file response: " + ex.Message);
					return false;
				}
			}
		}, theTCD, ref error);
		return ok ? ret : null;
	}

	/// <summary>
	/// Deletes every version of the file, so no hidden copy goes on taking space. A file with no
	/// versions is an error -2 (not found).
	/// </summary>
	public bool RemoveFile (string thePath, TargetConnectionDelegate theTCD, ref FError error)
	{
		string bucketName = null;
		string fileName = null;
		if (!SplitPath (thePath, ref bucketName, ref fileName, ref error)) {
			return false;
		}
		string bucketId = GetBucketId (bucketName, theTCD, ref error);
		if (bucketId == null) {
			return false;
		}
		List<string> fileIds = new List<string> ();
		bool ok = Execute ((B2Config b2c, ref FError e) => {
			// Cleared so that a retried listing does not add the same ids twice.
			fileIds.Clear ();
			// Setting both startFileName and prefix to the name starts the listing at that name.
			// The exact-name check below drops other names that share the prefix, such as "a/b2"
			// when deleting "a/b".
			JToken response = PostOnce (b2c, "b2_list_file_versions", new Dictionary<string, object> () {
				{ "bucketId", bucketId },
				{ "startFileName", fileName },
				{ "prefix", fileName },
				{ "maxFileCount", 1000 }
			}, ref e);
			if (response == null) {
				return false;
			}
			foreach (JToken file in response ["files"]) {
				if (fileName.Equals (file.Value<string> ("fileName"))) {
					fileIds.Add (file.Value<string> ("fileId"));
				}
			}
			return true;
		}, theTCD, ref error);
		if (!ok) {
			return false;
		}
		// A successful listing with no exact match is reported as -2.
		if (fileIds.Count == 0) {
			error = new FError (GetErrorDomain (), -2, thePath + " not found");
			return false;
		}
		// Each version gets its own Execute with its own retries. The first failure returns false
		// and leaves any later versions in place.
		foreach (string fileId in fileIds) {
			log.DebugFormat ("b2 delete-file-version: {0} {1}", thePath, fileId);
			if (!Execute ((B2Config b2c, ref FError e) => {
				return PostOnce (b2c, "b2_delete_file_version", new Dictionary<string, object> () { { "fileName", fileName }, { "fileId", fileId } }, ref e) != null;
			}, theTCD, ref error)) {
				return false;
			}
		}
		return true;
	}

	private string GetBucketId (string theBucketName, TargetConnectionDelegate theTCD, ref FError error)
	{
		string bucketId = B2BucketIdCache.SharedB2BucketIdCache.GetBucketIdForBucketName (theBucketName);
		if (bucketId != null) {
			return bucketId;
		}
		bool ok = Execute ((B2Config b2c, ref FError e) => {
			// The bucketName filter is sent and the reply is still checked for an exact name
			// match; with no match bucketId stays null.
			JToken response = PostOnce (b2c, "b2_list_buckets", new Dictionary<string, object> () { { "accountId", b2c.AccountId }, { "bucketName", theBucketName } }, ref e);
			if (response == null) {
				return false;
			}
			foreach (JToken bucket in response ["buckets"]) {
				if (theBucketName.Equals (bucket.Value<string> ("bucketName"))) {
					bucketId = bucket.Value<string> ("bucketId");
				}
			}
			return true;
		}, theTCD, ref error);
		if (!ok) {
			return null;
		}
		if (bucketId == null) {
			error = new FError (GetErrorDomain (), -2, "B2 bucket " + theBucketName + " not found");
			return null;
		}
		// Only ids that were found are cached, so a missing bucket is looked up again on the next
		// call.
		B2BucketIdCache.SharedB2BucketIdCache.SetBucketIdForBucketName (bucketId, theBucketName);
		return bucketId;
	}

	/// <summary>
	/// "/bucket/a/b" gives bucket "bucket" and file name "a/b"; "/bucket" gives an empty name.
	/// </summary>
	private bool SplitPath (string thePath, ref string theBucketName, ref string theFileName, ref FError error)
	{
		// Rejects paths without a leading slash and "/" itself. "/bucket/" splits into "bucket"
		// and an empty file name.
		if (!thePath.StartsWith ("/") || thePath.Length < 2) {
			error = new FError (GetErrorDomain (), -1, "invalid B2 path " + thePath);
			return false;
		}
		int slash = thePath.IndexOf ('/', 1);
		if (slash < 0) {
			theBucketName = thePath.Substring (1);
			theFileName = "";
		} else {
			theBucketName = thePath.Substring (1, slash - 1);
			theFileName = thePath.Substring (slash + 1);
		}
		return true;
	}

	/// <summary>
	/// File names go in the header percent-encoded as UTF-8, with '/' left as is.
	/// </summary>
	private static string EncodeFileName (string theFileName)
	{
		// EscapeDataString percent-encodes the UTF-8 bytes of reserved characters, and '/' is then
		// put back: "a b/c" becomes "a%20b/c".
		return Uri.EscapeDataString (theFileName).Replace ("%2F", "/");
	}

	private bool Execute (B2Operation theOperation, TargetConnectionDelegate theTCD, ref FError error)
	{
		double retrySleepTimeMillis = INITIAL_RETRY_SLEEP_MILLIS;
		int tryCount = 1;
		for (;;) {
			// Acquired again on every try, so after a 401 the dropped authorization is replaced
			// from the pool or by a new one.
			B2Config b2c = B2ConfigFactory.SharedB2ConfigFactory.AcquireB2Config (keyId, key, theTCD, ref error);
			if (b2c == null) {
				return false;
			}
			bool ret = theOperation (b2c, ref error);
			// Released on success and on any failure except 401. An authorization that got a 401
			// is not returned to the pool.
			if (ret || error.Code != 401) {
				B2ConfigFactory.SharedB2ConfigFactory.ReleaseB2Config (b2c, keyId);
			}
			if (ret) {
				return true;
			}
			// Only 401s and transient errors go on to another try.
			if (!error.IsTransientError () && error.Code != 401) {
				return false;
			}
			// tryCount counts tries so far: failures of tries 1 to 4 retry on their own, and from
			// try 5 on the delegate must agree each time.
			if (tryCount >= MinimumRetries) {
				if (theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError (ref error)) {
					log.DebugFormat ("request failed and no retry requested: {0}", error.Description);
					return false;
				}
			}
			double millisToSleepThisTime = 0;
			// A b2RetryAfter entry is in seconds, so 3 means a 3000 ms sleep, and the backoff
			// delay does not grow on that try.
			if (error.UserInfo.ContainsKey ("b2RetryAfter")) {
				millisToSleepThisTime = error.UserInfo.GetInt ("b2RetryAfter") * 1000d;
			}
			// With no hint, or a hint of 0, the backoff delay is used and then multiplied by 1.5,
			// up to 5000 ms.
			if (millisToSleepThisTime == 0) {
				millisToSleepThisTime = retrySleepTimeMillis;
				retrySleepTimeMillis = Math.Min (retrySleepTimeMillis * RETRY_SLEEP_GROWTH_FACTOR, MAX_RETRY_SLEEP);
			}
			Thread.Sleep ((int)millisToSleepThisTime);
			tryCount++;
		}
	}

	/// <summary>
	/// One POST of a JSON request to the account's API URL. Returns the parsed reply, or null with
	/// error set.
	/// </summary>
	private JToken PostOnce (B2Config theB2Config, string theAPIName, Dictionary<string, object> theParams, ref FError error)
	{
		log.Debug ("b2 " + theAPIName);
		byte[] requestData = Encoding.UTF8.GetBytes (JsonConvert.SerializeObject (theParams));
		// The API name is appended to the account's apiUrl. Authorization carries the raw account
		// token with no scheme prefix.
		HTTPConnection conn = new HTTPConnection (new Uri (theB2Config.ApiUrlString + "/b2api/v1/" + theAPIName), "POST");
		conn.SetRequestHeader ("User-Agent", GetArqUserAgent ());
		conn.SetRequestHeader ("Authorization", theB2Config.AuthorizationToken);
		using (MemoryStream requestBodyStream = new MemoryStream (requestData)) {
			using (MemoryStream responseBodyStream = new MemoryStream ()) {
				if (!conn.ExecuteRequest (requestBodyStream, 0, requestData.Length, responseBodyStream, null, ref error)) {
					return null;
				}
				// Non-200 errors keep any b2RetryAfter entry that B2ErrorResult puts in UserInfo,
				// which Execute reads to set its sleep.
				if (conn.ResponseCode != 200) {
					error = new B2ErrorResult (conn, responseBodyStream).Error;
					return null;
				}
				try {
					return JToken.Parse (Encoding.UTF8.GetString (responseBodyStream.ToArray ()));
				} catch (Exception e) {
					error = new FError (GetErrorDomain (), -1, "error parsing " + theAPIName + " response: " + e.Message);
					return null;
				}
			}
		}
	}
}
}
