// Google Cloud Storage's JSON API (www.googleapis.com/storage/v1), a small working replacement
// written for this project from the agent's calls (GCSRequest): list and create a project's
// buckets, list objects (prefix, delimiter, pages), get an object's bytes (whole or a range),
// upload (multipart and media) and delete. Requests need a bearer token from the OAuth stand-in
// (Cloud.OAuth.cs); --gcs-bucket PROJECT/NAME makes a bucket. Buckets are listed in
// gcs/buckets.json and objects kept in gcs/<bucket> (ObjectStore). Errors come in Google's form
// {"error": {"code", "message", "errors"}}.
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
		private const string GCS_HOST = "www.googleapis.com";
		private readonly object _gcsLock = new object();

		private void RegisterGCS()
		{
			foreach (string projectAndBucket in Options("gcs-bucket")) {
				string[] parts = projectAndBucket.Split('/');
				GCSCreateBucket(parts[0], parts[1]);
			}
			Register(GCS_HOST, "GET", "/storage/v1/b", GCSListBuckets);
			Register(GCS_HOST, "POST", "/storage/v1/b", GCSCreateBucket);
			Register(GCS_HOST, "GET", "/storage/v1/b/*", GCSGet);
			Register(GCS_HOST, "DELETE", "/storage/v1/b/*", GCSDelete);
			Register(GCS_HOST, "POST", "/upload/storage/v1/b/*", GCSUpload);
		}

		private static Response GCSError(int theCode, string theReason, string theMessage)
		{
			JObject error = new JObject { ["code"] = theCode, ["message"] = theMessage,
				["errors"] = new JArray(new JObject { ["domain"] = "global", ["reason"] = theReason, ["message"] = theMessage }) };
			return Response.Json(theCode, new JObject { ["error"] = error });
		}

		private static Response GCSUnauthorized()
		{
			return GCSError(401, "authError", "Invalid Credentials");
		}

		private string GCSBucketsFile { get { return Path.Combine(Folder("gcs"), "buckets.json"); } }

		private List<JObject> GCSBuckets()
		{
			lock (_gcsLock) {
				return File.Exists(GCSBucketsFile) ? JArray.Parse(File.ReadAllText(GCSBucketsFile)).Cast<JObject>().ToList() : new List<JObject>();
			}
		}

		private JObject GCSCreateBucket(string theProject, string theName)
		{
			lock (_gcsLock) {
				List<JObject> buckets = GCSBuckets();
				if (buckets.Any(b => (string)b["name"] == theName)) {
					return null;
				}
				JObject bucket = new JObject { ["kind"] = "storage#bucket", ["id"] = theName, ["name"] = theName, ["projectNumber"] = theProject,
					["timeCreated"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ"), ["location"] = "US", ["storageClass"] = "STANDARD" };
				buckets.Add(bucket);
				File.WriteAllText(GCSBucketsFile, new JArray(buckets).ToString());
				return bucket;
			}
		}

		private ObjectStore GCSStore(string theBucket)
		{
			// Any authorized token reaches any bucket; no project or permission is checked, unlike
			// GCS access control.
			return GCSBuckets().Any(b => (string)b["name"] == theBucket) ? new ObjectStore(Path.Combine(Folder("gcs"), theBucket)) : null;
		}

		private static JObject GCSObjectJson(string theBucket, JObject theObject)
		{
			string updated = DateTimeOffset.FromUnixTimeMilliseconds((long)theObject["time"]).UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
			return new JObject { ["kind"] = "storage#object", ["id"] = theBucket + "/" + theObject["name"] + "/" + theObject["time"], ["name"] = theObject["name"],
				["bucket"] = theBucket, ["generation"] = "" + theObject["time"], ["contentType"] = theObject["contentType"], ["size"] = "" + theObject["size"],
				["md5Hash"] = theObject["md5"], ["timeCreated"] = updated, ["updated"] = updated };
		}

		private Response GCSListBuckets(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return GCSUnauthorized();
			}
			// Without a project parameter this stub lists the buckets whose projectNumber is null,
			// an empty list, where GCS rejects the request because project is required.
			string project = theRequest.QueryParams.ContainsKey("project") ? theRequest.QueryParams["project"] : null;
			return Response.Json(200, new JObject { ["kind"] = "storage#buckets", ["items"] = new JArray(GCSBuckets().Where(b => (string)b["projectNumber"] == project)) });
		}

		private Response GCSCreateBucket(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return GCSUnauthorized();
			}
			string project = theRequest.QueryParams.ContainsKey("project") ? theRequest.QueryParams["project"] : null;
			JObject bucket = GCSCreateBucket(project, (string)theRequest.Json["name"]);
			return bucket == null ? GCSError(409, "conflict", "You already own this bucket. Please select another name.") : Response.Json(200, bucket);
		}

		// "BUCKET/o" lists objects; "BUCKET/o/NAME" is an object (its bytes with alt=media).
		private Response GCSGet(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return GCSUnauthorized();
			}
			string[] parts = theRequest.Rest.Split(new[] { '/' }, 3);
			string bucket = Uri.UnescapeDataString(parts[0]);
			ObjectStore store = GCSStore(bucket);
			if (store == null || parts.Length < 2 || parts[1] != "o") {
				return GCSError(404, "notFound", "The specified bucket does not exist.");
			}
			Dictionary<string, string> query = theRequest.QueryParams;
			if (parts.Length == 2) {
				string next;
				List<JObject> entries = store.List(query.ContainsKey("prefix") ? query["prefix"] : "", query.ContainsKey("delimiter") ? query["delimiter"] : null,
					query.ContainsKey("pageToken") ? query["pageToken"] : null, query.ContainsKey("maxResults") ? Math.Min(int.Parse(query["maxResults"]), 1000) : 1000, out next);
				JObject result = new JObject { ["kind"] = "storage#objects" };
				result["items"] = new JArray(entries.Where(e => e["id"] != null).Select(e => GCSObjectJson(bucket, e)));
				result["prefixes"] = new JArray(entries.Where(e => e["id"] == null).Select(e => e["name"]));
				if (next != null) {
					result["nextPageToken"] = next;
				}
				return Response.Json(200, result);
			}
			string name = Uri.UnescapeDataString(parts[2]);
			JObject stored = store.Get(name);
			if (stored == null) {
				return GCSError(404, "notFound", "No such object: " + bucket + "/" + name);
			}
			if (query.ContainsKey("alt") && query["alt"] == "media") {
				return ObjectStore.Content(theRequest, store.Read(stored), (string)stored["contentType"]);
			}
			return Response.Json(200, GCSObjectJson(bucket, stored));
		}

		private Response GCSDelete(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return GCSUnauthorized();
			}
			string[] parts = theRequest.Rest.Split(new[] { '/' }, 3);
			ObjectStore store = GCSStore(Uri.UnescapeDataString(parts[0]));
			if (store == null || parts.Length < 3 || parts[1] != "o" || !store.Delete(Uri.UnescapeDataString(parts[2]))) {
				return GCSError(404, "notFound", "No such object: " + theRequest.Rest);
			}
			return Response.Text(204, "");
		}

		// uploadType=multipart: a JSON part with the object's name, then its bytes; uploadType=media:
		// the body is the bytes, the name in the query.
		private Response GCSUpload(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return GCSUnauthorized();
			}
			string[] parts = theRequest.Rest.Split('/');
			string bucket = Uri.UnescapeDataString(parts[0]);
			ObjectStore store = GCSStore(bucket);
			if (store == null || parts.Length != 2 || parts[1] != "o") {
				return GCSError(404, "notFound", "The specified bucket does not exist.");
			}
			Dictionary<string, string> query = theRequest.QueryParams;
			string name = query.ContainsKey("name") ? query["name"] : null;
			string contentType = theRequest.Header("Content-Type") ?? "application/octet-stream";
			byte[] data = theRequest.Body;
			// Any uploadType other than multipart, resumable included, is handled as media: the
			// body is stored under the query's name, where GCS would open a resumable session.
			if (query.ContainsKey("uploadType") && query["uploadType"] == "multipart") {
				List<KeyValuePair<Dictionary<string, string>, byte[]>> bodyParts = MultipartParts(theRequest);
				if (bodyParts.Count != 2) {
					return GCSError(400, "invalid", "Multipart upload must have two parts");
				}
				// Only the name and the second part's content type are read; other metadata fields
				// in the JSON part are ignored, whereas GCS stores them with the object.
				name = (string)JObject.Parse(Encoding.UTF8.GetString(bodyParts[0].Value))["name"];
				bodyParts[1].Key.TryGetValue("content-type", out contentType);
				data = bodyParts[1].Value;
			}
			if (string.IsNullOrEmpty(name)) {
				return GCSError(400, "required", "Required");
			}
			return Response.Json(200, GCSObjectJson(bucket, store.Put(name, data, new JObject { ["contentType"] = contentType })));
		}

		// The parts of a multipart body (multipart/related or multipart/form-data, lines ending in "\n"
		// or "\r\n"): each part's headers (lower-case names) and bytes.
		public static List<KeyValuePair<Dictionary<string, string>, byte[]>> MultipartParts(Request theRequest)
		{
			byte[] body = theRequest.Body;
			string contentType = theRequest.Header("Content-Type") ?? "";
			string boundary = contentType.Substring(contentType.IndexOf("boundary=") + 9).Trim('"');
			byte[] delimiter = Encoding.ASCII.GetBytes("--" + boundary);
			List<KeyValuePair<Dictionary<string, string>, byte[]>> parts = new List<KeyValuePair<Dictionary<string, string>, byte[]>>();
			int start = IndexOf(body, delimiter, 0);
			while (start >= 0) {
				int headersStart = start + delimiter.Length;
				if (headersStart + 1 < body.Length && body[headersStart] == '-' && body[headersStart + 1] == '-') {
					break;
				}
				int end = IndexOf(body, delimiter, headersStart);
				if (end < 0) {
					break;
				}
				// After the delimiter's line: headers up to an empty line, then the bytes up to the line break before the next delimiter.
				bool crlf = body[headersStart] == '\r';
				int position = Array.IndexOf(body, (byte)'\n', headersStart) + 1;
				Dictionary<string, string> headers = new Dictionary<string, string>();
				while (true) {
					int lineEnd = Array.IndexOf(body, (byte)'\n', position);
					string line = Encoding.UTF8.GetString(body, position, lineEnd - position).TrimEnd('\r');
					position = lineEnd + 1;
					if (line.Length == 0) {
						break;
					}
					int colon = line.IndexOf(':');
					headers[line.Substring(0, colon).Trim().ToLowerInvariant()] = line.Substring(colon + 1).Trim();
				}
				int dataEnd = end - (crlf ? 2 : 1);
				byte[] data = new byte[Math.Max(0, dataEnd - position)];
				Array.Copy(body, position, data, 0, data.Length);
				parts.Add(new KeyValuePair<Dictionary<string, string>, byte[]>(headers, data));
				start = end;
			}
			return parts;
		}

		private static int IndexOf(byte[] theData, byte[] thePattern, int theStart)
		{
			for (int i = theStart; i <= theData.Length - thePattern.Length; i++) {
				int j = 0;
				while (j < thePattern.Length && theData[i + j] == thePattern[j]) {
					j++;
				}
				if (j == thePattern.Length) {
					return i;
				}
			}
			return -1;
		}
	}
}
