// Backblaze B2's native API (b2api v1), a small working replacement written for this project from
// the agent's calls: authorize the account with key ID and application key (--b2-key ID:KEY, one per
// account; --b2-bucket NAME makes a bucket for the first one), list and create buckets, get an
// upload URL and upload, list file names and versions, download (whole or a range), delete a file
// version. Buckets are listed in b2/buckets.json and their files kept in b2/<bucketId>
// (ObjectStore); tokens live as long as the stand-in. Errors come in B2's form
// {"status", "code", "message"}; a wrong key is refused with 401 "unauthorized".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Cloud
	{
		private const string B2_API = "/b2api/v1/";
		private readonly Dictionary<string, string> _b2AccountsByToken = new Dictionary<string, string>();
		private readonly Dictionary<string, string> _b2BucketIdsByUploadToken = new Dictionary<string, string>();

		private void RegisterB2()
		{
			if (Option("b2-bucket") != null && B2Buckets().All(b => (string)b["bucketName"] != Option("b2-bucket"))) {
				B2CreateBucket(Options("b2-key")[0].Split(':')[0], Option("b2-bucket"), "allPrivate");
			}
			Register("api.backblazeb2.com", "GET", B2_API + "b2_authorize_account", B2AuthorizeAccount);
			Register("*.backblazeb2.com", "POST", B2_API + "b2_list_buckets", B2ListBuckets);
			Register("*.backblazeb2.com", "POST", B2_API + "b2_create_bucket", B2CreateBucket);
			Register("*.backblazeb2.com", "POST", B2_API + "b2_get_upload_url", B2GetUploadUrl);
			Register("*.backblazeb2.com", "POST", B2_API + "b2_upload_file/*", B2UploadFile);
			Register("*.backblazeb2.com", "POST", B2_API + "b2_list_file_names", B2ListFileNames);
			Register("*.backblazeb2.com", "POST", B2_API + "b2_list_file_versions", B2ListFileVersions);
			Register("*.backblazeb2.com", "POST", B2_API + "b2_delete_file_version", B2DeleteFileVersion);
			Register("*.backblazeb2.com", "GET", "/file/*", B2DownloadFileByName);
		}

		private static Response B2Error(int theStatus, string theCode, string theMessage)
		{
			return Response.Json(theStatus, new JObject { ["status"] = theStatus, ["code"] = theCode, ["message"] = theMessage });
		}

		private string B2BucketsFile { get { return Path.Combine(Folder("b2"), "buckets.json"); } }

		private List<JObject> B2Buckets()
		{
			lock (_b2AccountsByToken) {
				return File.Exists(B2BucketsFile) ? JArray.Parse(File.ReadAllText(B2BucketsFile)).Cast<JObject>().ToList() : new List<JObject>();
			}
		}

		private JObject B2CreateBucket(string theAccountId, string theName, string theType)
		{
			lock (_b2AccountsByToken) {
				List<JObject> buckets = B2Buckets();
				if (buckets.Any(b => (string)b["bucketName"] == theName)) {
					return null;
				}
				JObject bucket = new JObject { ["accountId"] = theAccountId, ["bucketId"] = Guid.NewGuid().ToString("N").Substring(0, 24), ["bucketName"] = theName, ["bucketType"] = theType, ["bucketInfo"] = new JObject(), ["revision"] = 1 };
				buckets.Add(bucket);
				File.WriteAllText(B2BucketsFile, new JArray(buckets).ToString());
				return bucket;
			}
		}

		// The account of the request's token; null when the token is unknown.
		private string B2Account(Request theRequest)
		{
			lock (_b2AccountsByToken) {
				string account;
				return _b2AccountsByToken.TryGetValue(theRequest.Header("Authorization") ?? "", out account) ? account : null;
			}
		}

		private JObject B2Bucket(string theAccountId, string theBucketId)
		{
			return B2Buckets().FirstOrDefault(b => (string)b["accountId"] == theAccountId && (string)b["bucketId"] == theBucketId);
		}

		private JObject B2FileJson(JObject theBucket, JObject theObject)
		{
			return new JObject {
				["accountId"] = theBucket["accountId"], ["bucketId"] = theBucket["bucketId"], ["fileId"] = theObject["id"],
				["fileName"] = theObject["name"], ["contentLength"] = theObject["size"], ["contentSha1"] = theObject["sha1"],
				["contentType"] = theObject["contentType"], ["fileInfo"] = new JObject(), ["action"] = "upload", ["uploadTimestamp"] = theObject["time"]
			};
		}

		private Response B2AuthorizeAccount(Request theRequest)
		{
			string authorization = theRequest.Header("Authorization") ?? "";
			string keyIdAndKey = null;
			try {
				keyIdAndKey = authorization.StartsWith("Basic ") ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6).Trim())) : null;
			} catch (FormatException) {
			}
			if (keyIdAndKey == null || !Options("b2-key").Contains(keyIdAndKey)) {
				return B2Error(401, "unauthorized", "The applicationKeyId and/or the applicationKey are wrong.");
			}
			// The account ID is taken as the key ID before the colon; in B2 this holds only for
			// the master application key, and other application keys have IDs of their own.
			string accountId = keyIdAndKey.Split(':')[0];
			string token = "b2-" + Guid.NewGuid().ToString("N");
			lock (_b2AccountsByToken) {
				_b2AccountsByToken[token] = accountId;
			}
			return Response.Json(200, new JObject {
				["accountId"] = accountId, ["authorizationToken"] = token,
				["apiUrl"] = "https://api001.backblazeb2.com", ["downloadUrl"] = "https://f001.backblazeb2.com",
				["recommendedPartSize"] = 100000000, ["absoluteMinimumPartSize"] = 5000000, ["minimumPartSize"] = 100000000
			});
		}

		private Response B2ListBuckets(Request theRequest)
		{
			string account = B2Account(theRequest);
			JObject parameters = theRequest.Json;
			if (account == null || (string)parameters["accountId"] != account) {
				return B2Error(401, "bad_auth_token", "Invalid authorization token");
			}
			IEnumerable<JObject> buckets = B2Buckets().Where(b => (string)b["accountId"] == account
				&& (parameters["bucketId"] == null || (string)b["bucketId"] == (string)parameters["bucketId"])
				&& (parameters["bucketName"] == null || (string)b["bucketName"] == (string)parameters["bucketName"]));
			return Response.Json(200, new JObject { ["buckets"] = new JArray(buckets) });
		}

		private Response B2CreateBucket(Request theRequest)
		{
			string account = B2Account(theRequest);
			JObject parameters = theRequest.Json;
			if (account == null || (string)parameters["accountId"] != account) {
				return B2Error(401, "bad_auth_token", "Invalid authorization token");
			}
			// bucketInfo and any other creation settings in the request are ignored, so every
			// bucket gets an empty bucketInfo and revision 1, unlike B2, which stores them.
			JObject bucket = B2CreateBucket(account, (string)parameters["bucketName"], (string)parameters["bucketType"] ?? "allPrivate");
			return bucket == null ? B2Error(400, "duplicate_bucket_name", "Bucket name is already in use.") : Response.Json(200, bucket);
		}

		private Response B2GetUploadUrl(Request theRequest)
		{
			string account = B2Account(theRequest);
			if (account == null) {
				return B2Error(401, "bad_auth_token", "Invalid authorization token");
			}
			string bucketId = (string)theRequest.Json["bucketId"];
			if (B2Bucket(account, bucketId) == null) {
				return B2Error(400, "bad_request", "Invalid bucketId: " + bucketId);
			}
			string token = "b2upload-" + Guid.NewGuid().ToString("N");
			lock (_b2AccountsByToken) {
				_b2BucketIdsByUploadToken[token] = bucketId;
			}
			return Response.Json(200, new JObject {
				["bucketId"] = bucketId, ["authorizationToken"] = token,
				["uploadUrl"] = "https://pod-000-1000-00.backblazeb2.com" + B2_API + "b2_upload_file/" + bucketId + "/c001"
			});
		}

		private Response B2UploadFile(Request theRequest)
		{
			string bucketId;
			lock (_b2AccountsByToken) {
				// Upload tokens last as long as the stub runs, each tied to its bucket, whereas B2
				// expires an upload authorization after 24 hours.
				if (!_b2BucketIdsByUploadToken.TryGetValue(theRequest.Header("Authorization") ?? "", out bucketId) || !theRequest.Rest.StartsWith(bucketId + "/")) {
					return B2Error(401, "bad_auth_token", "Invalid authorization token");
				}
			}
			string fileName = Uri.UnescapeDataString(theRequest.Header("X-Bz-File-Name") ?? "");
			if (fileName.Length == 0 || theRequest.Header("X-Bz-Content-Sha1") == null) {
				return B2Error(400, "bad_request", "Missing X-Bz-File-Name or X-Bz-Content-Sha1");
			}
			JObject bucket = B2Buckets().First(b => (string)b["bucketId"] == bucketId);
			ObjectStore store = new ObjectStore(Path.Combine(Folder("b2"), bucketId));
			string sha1 = theRequest.Header("X-Bz-Content-Sha1").ToLowerInvariant();
			JObject stored = store.Put(fileName, theRequest.Body, new JObject { ["contentType"] = theRequest.Header("Content-Type") ?? "application/octet-stream" });
			// X-Bz-Content-Sha1 is compared as a literal hex digest; B2 also accepts do_not_verify
			// and hex_digits_at_end there, and this stub refuses both as a mismatch.
			if ((string)stored["sha1"] != sha1) {
				store.Delete(fileName);
				return B2Error(400, "bad_request", "Sha1 did not match data received");
			}
			return Response.Json(200, B2FileJson(bucket, stored));
		}

		private Response B2ListFileNames(Request theRequest)
		{
			return B2List(theRequest, "nextFileName");
		}

		// One version is kept per file name, so its versions are its name's one file.
		private Response B2ListFileVersions(Request theRequest)
		{
			return B2List(theRequest, "nextFileName", "nextFileId");
		}

		private Response B2List(Request theRequest, params string[] theNextKeys)
		{
			string account = B2Account(theRequest);
			if (account == null) {
				return B2Error(401, "bad_auth_token", "Invalid authorization token");
			}
			JObject parameters = theRequest.Json;
			JObject bucket = B2Bucket(account, (string)parameters["bucketId"]);
			if (bucket == null) {
				return B2Error(400, "bad_request", "Invalid bucketId: " + parameters["bucketId"]);
			}
			int max = parameters["maxFileCount"] != null ? (int)parameters["maxFileCount"] : 100;
			string next;
			List<JObject> entries = new ObjectStore(Path.Combine(Folder("b2"), (string)bucket["bucketId"]))
				.List((string)parameters["prefix"], (string)parameters["delimiter"], (string)parameters["startFileName"], Math.Min(max, 10000), out next);
			JArray files = new JArray(entries.Select(e => e["id"] != null ? B2FileJson(bucket, e)
				: new JObject { ["fileId"] = null, ["fileName"] = e["name"], ["action"] = "folder", ["contentLength"] = 0, ["uploadTimestamp"] = 0 }));
			JObject result = new JObject { ["files"] = files };
			foreach (string key in theNextKeys) {
				result[key] = next;
			}
			return Response.Json(200, result);
		}

		private Response B2DeleteFileVersion(Request theRequest)
		{
			string account = B2Account(theRequest);
			if (account == null) {
				return B2Error(401, "bad_auth_token", "Invalid authorization token");
			}
			JObject parameters = theRequest.Json;
			string fileName = (string)parameters["fileName"], fileId = (string)parameters["fileId"];
			foreach (JObject bucket in B2Buckets().Where(b => (string)b["accountId"] == account)) {
				ObjectStore store = new ObjectStore(Path.Combine(Folder("b2"), (string)bucket["bucketId"]));
				JObject file = store.Get(fileName);
				if (file != null && (string)file["id"] == fileId && store.Delete(fileName)) {
					return Response.Json(200, new JObject { ["fileId"] = fileId, ["fileName"] = fileName });
				}
			}
			return B2Error(400, "file_not_present", "File not present: " + fileName + " " + fileId);
		}

		private Response B2DownloadFileByName(Request theRequest)
		{
			// Every download here needs an account token and bucketType is never checked, while B2
			// serves files of allPublic buckets without authorization.
			string account = B2Account(theRequest);
			if (account == null) {
				return B2Error(401, "bad_auth_token", "Invalid authorization token");
			}
			int slash = theRequest.Rest.IndexOf('/');
			string bucketName = slash < 0 ? theRequest.Rest : theRequest.Rest.Substring(0, slash);
			string fileName = slash < 0 ? "" : Uri.UnescapeDataString(theRequest.Rest.Substring(slash + 1));
			JObject bucket = B2Buckets().FirstOrDefault(b => (string)b["accountId"] == account && (string)b["bucketName"] == bucketName);
			JObject file = bucket == null ? null : new ObjectStore(Path.Combine(Folder("b2"), (string)bucket["bucketId"])).Get(fileName);
			if (file == null) {
				return B2Error(404, "not_found", "File with such name does not exist.");
			}
			Response response = ObjectStore.Content(theRequest, new ObjectStore(Path.Combine(Folder("b2"), (string)bucket["bucketId"])).Read(file), (string)file["contentType"]);
			response.Headers["x-bz-file-id"] = (string)file["id"];
			response.Headers["x-bz-file-name"] = Uri.EscapeDataString(fileName).Replace("%2F", "/");
			response.Headers["x-bz-content-sha1"] = (string)file["sha1"];
			return response;
		}
	}
}
