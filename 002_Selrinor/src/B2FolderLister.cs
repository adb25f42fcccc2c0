/*
 * Lists the direct entries of one folder in a bucket by paging through b2_list_file_names.
 * GetItemsByName calls GetNextPage until no continuation name remains. GetNextPage wraps
 * GetNextPageOnce in the same acquire, release and backoff loop as the download request, and
 * GetNextPageOnce sends one POST and parses one page. The startFileName field carries the
 * continuation name between these calls, so a lister instance holds the state of a listing in
 * progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
public class B2FolderLister
{
	private static readonly log4net.ILog log = log4net.LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

	private const double INITIAL_RETRY_SLEEP_MILLIS = 500d;
	private const double RETRY_SLEEP_GROWTH_FACTOR = 1.5;
	private const double MAX_RETRY_SLEEP = 5000d;
	private const int MAX_RETRIES = 5;

	private string keyId;
	private string key;
	private string bucketId;
	private string directoryPath;
	/// <summary>
	/// Null before the first request and after the final page. A failed request leaves it
	/// unchanged, so a retry asks for the same page.
	/// </summary>
	private string startFileName = null;
	
	public B2FolderLister (string theKeyId, string theKey, string theBucketId, string theDirectoryPath)
	{
		keyId = theKeyId;
		key = theKey;
		bucketId = theBucketId;
		directoryPath = theDirectoryPath;
	}
	/// <summary>
	/// Returns null, with error set, if any page still fails after retries, and entries already
	/// gathered are dropped. Keys are the parsed entry names, so a repeated name overwrites the
	/// earlier entry.
	/// </summary>
	public Dictionary<string, Item> GetItemsByName(TargetConnectionDelegate theTCD, ref FError error)
	{
		Dictionary<string, Item> itemsByName = new Dictionary<string, Item>();
		int page = 0;
		for (;;) {
			log.DebugFormat("b2 list-files: {0} (page {1}, {2} items so far)", directoryPath, page, itemsByName.Count);
			List<Item> items = GetNextPage (theTCD, ref error);
			if (items == null) {
				itemsByName = null;
				break;
			}
			foreach (Item item in items) {
				itemsByName [item.Name] = item;
			}
			// Null here means the last response had no nextFileName, so the listing is complete.
			if (startFileName == null) {
				break;
			}
			page++;
		}
		return itemsByName;
	}
	
	private List<Item> GetNextPage(TargetConnectionDelegate theTCD, ref FError error)
	{
		// Same backoff as the download: 500 ms first, times 1.5 each retry, capped at 5000 ms,
		// unless b2RetryAfter sets the delay.
		double retrySleepTimeMillis = INITIAL_RETRY_SLEEP_MILLIS;
		List<Item> ret = null;
		int tryCount = 1;
		for (;;) {
			B2Config b2c = B2ConfigFactory.SharedB2ConfigFactory.AcquireB2Config (keyId, key, theTCD, ref error);
			if (b2c == null) {
				ret = null;
				break;
			}

			ret = GetNextPageOnce (b2c, ref error);
			if (ret != null || error.Code != 401) {
				// Note: don't release the B2Config on a 401. GetNextPage will retry with a new B2Config in that case.
				B2ConfigFactory.SharedB2ConfigFactory.ReleaseB2Config (b2c, keyId);
			}

			if (ret != null) {
				// success
				break;
			}
			if (!error.IsTransientError () && error.Code != 401) {
				// fatal error. quit.
				break;
			}

			// do at least MinimumRetries before asking target connection if it wants to retry
			if (tryCount >= B2.MinimumRetries) {
				if (theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError (ref error)) {
					log.DebugFormat ("request failed and no retry requested: {0}", error.Description);
					break;
				}
			}

			double millisToSleepThisTime = 0;
			if (error.UserInfo.ContainsKey ("b2RetryAfter")) {
				millisToSleepThisTime = error.UserInfo.GetInt ("b2RetryAfter") * 1000d;
			}
			if (millisToSleepThisTime == 0) {
				millisToSleepThisTime = retrySleepTimeMillis;
				retrySleepTimeMillis *= RETRY_SLEEP_GROWTH_FACTOR;
				if (retrySleepTimeMillis > MAX_RETRY_SLEEP) {
					retrySleepTimeMillis = MAX_RETRY_SLEEP;
				}
			}

			Thread.Sleep((int)millisToSleepThisTime);
			tryCount++;
		}
		return ret;
	}
	private List<Item> GetNextPageOnce (B2Config theB2Config, ref FError error)
	{
		// Paths must be absolute. "/" lists the bucket root and sends no prefix.
		if (!directoryPath.StartsWith("/")) {
			error = new FError(B2.GetErrorDomain(), -1, "invalid directory -- must start with '/'");
			return null;
		}
		
		/* don't include starting fwd slash and do include ending fwd slash */

		Dictionary<string, object> dict = new Dictionary<string, object> ();
		dict.Add ("bucketId", bucketId);
		if (!directoryPath.Equals("/")) {
			// Example: "/backups/data" becomes prefix "backups/data/". With delimiter "/", the
			// service returns the files directly under it plus one entry per subfolder.
			string prefix = directoryPath.Substring (1) + "/";
			dict.Add ("prefix", prefix);
		}
		dict.Add ("delimiter", "/");
		if (startFileName != null) {
			dict.Add("startFileName", startFileName);
		}

		string requestBody = JsonConvert.SerializeObject (dict);
		log.Debug ("list-files request: " + requestBody.Replace('\n', ' '));
		byte[] requestData = System.Text.Encoding.UTF8.GetBytes (requestBody);

		HTTPConnection conn = new HTTPConnection (new Uri (theB2Config.ApiUrlString + "/b2api/v1/b2_list_file_names"), "POST");
		conn.SetRequestHeader ("User-Agent", B2.GetArqUserAgent ());
		conn.SetRequestHeader("Authorization", theB2Config.AuthorizationToken);
		conn.SetRequestHeader("Content-Length", requestData.Length.ToString());
		using (MemoryStream requestBodyStream = new MemoryStream(requestData)) {
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				if (!conn.ExecuteRequest(requestBodyStream, 0, requestData.Length, responseBodyStream, null, ref error)) {
					return null;
				}
				if (conn.ResponseCode < 200 || conn.ResponseCode > 299) {
					B2ErrorResult ber = new B2ErrorResult(conn, responseBodyStream);
					error = ber.Error;
					return null;
				}

				string s = System.Text.Encoding.UTF8.GetString(responseBodyStream.ToArray());
				// Cleared before parsing, so a page without nextFileName ends the loop in
				// GetItemsByName.
				startFileName = null;
				try {
					JToken jo = JToken.Parse (s);
					if (jo ["nextFileName"] != null) {
						startFileName = jo ["nextFileName"].Value<string> ();
					}
					List<Item> items = new List<Item>();
					// Any exception from parsing is caught below and reported as error -1.
					foreach (JToken jitem in jo["files"].Values<JToken>()) {
						string filename = jitem["fileName"].Value<string>();
						Item i = new Item ();
						i.ItemId = jitem["fileId"].Value<string>();
						if (filename.EndsWith ("/")) {
							// Folder entries end in "/", which is dropped before the name is
							// taken. They get no size, time or checksum.
							string dirName = filename.Substring (0, filename.Length - 1);	// chop off dir separator char
							i.Name = Strings.GetLastPathComponent (dirName);
							i.IsDirectory = true;
						} else {
							i.Name = Strings.GetLastPathComponent (filename);
							i.IsDirectory = false;
							i.FileSize = jitem["contentLength"].Value<UInt64>();
							// uploadTimestamp is in milliseconds, and integer division drops the
							// fraction: 1500123456789 becomes 1500123456 seconds.
							long timestamp = jitem ["uploadTimestamp"].Value<long>() / 1000;
							i.UtcFileLastModified = Dates.UtcDateWithTimeIntervalSince1970 (timestamp);
							if (jitem["contentSha1"] != null) {
								// Entries without contentSha1 leave Checksum unset.
								i.Checksum = "sha1:" + jitem ["contentSha1"].Value<string>();
							}
						}
						items.Add (i);
					}
					return items;
				} catch (Exception e) {
					error = new FError(B2.GetErrorDomain(), -1, "error parsing response: " + e.ToString());
					return null;
				}
			}
		}
	}
}
}
