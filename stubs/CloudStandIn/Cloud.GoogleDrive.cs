// Google Drive (API v2 on www.googleapis.com), a small working replacement written for this
// project from the agent's calls (GoogleDrive, GoogleDriveRequest, GoogleDriveFolderLister): about,
// files list (q "'ID' in parents" with "title contains 'PREFIX'", a prefix match as documented;
// maxResults/pageToken paging), folder create, delete, download (alt=media, Range), multipart
// upload and media upload over an existing file. Files are kept in googledrive/ (NodeStore); "root"
// and "appdata" are folders of their own; md5Checksum and fileSize come from the bytes held.
// Every call needs a bearer token from the OAuth stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Cloud
	{
		private const string DriveFolderType = "application/vnd.google-apps.folder";
		private NodeStore _drive;

		private void RegisterGoogleDrive()
		{
			_drive = new NodeStore(Folder("googledrive"), "root");
			if (_drive.Get("appdata") == null) {
				_drive.Put(new JObject { ["id"] = "appdata", ["name"] = "appdata", ["parent"] = null, ["folder"] = true, ["modified"] = DateTime.UtcNow });
			}
			Register("www.googleapis.com", "*", "/drive/v2/*", DriveCall);
			Register("www.googleapis.com", "*", "/upload/drive/v2/files*", DriveUpload);
		}

		private static Response DriveError(int theStatus, string theReason, string theMessage)
		{
			return Response.Json(theStatus, new JObject { ["error"] = new JObject {
				["errors"] = new JArray { new JObject { ["domain"] = "global", ["reason"] = theReason, ["message"] = theMessage } },
				["code"] = theStatus, ["message"] = theMessage } });
		}

		private JObject DriveFile(JObject theNode)
		{
			bool folder = (bool)theNode["folder"];
			JObject file = new JObject {
				["kind"] = "drive#file", ["id"] = theNode["id"], ["title"] = theNode["name"],
				["mimeType"] = folder ? DriveFolderType : "application/octet-stream",
				["parents"] = new JArray { new JObject { ["id"] = theNode["parent"], ["isRoot"] = (string)theNode["parent"] == "root" } },
				["explicitlyTrashed"] = false, ["modifiedDate"] = IsoDate((DateTime)theNode["modified"])
			};
			if (!folder) {
				byte[] data = _drive.Data(theNode);
				file["fileSize"] = "" + data.Length;
				file["md5Checksum"] = NodeStore.MD5Hex(data);
			}
			return file;
		}

		private Response DriveCall(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return DriveError(401, "authError", "Invalid Credentials");
			}
			string rest = Uri.UnescapeDataString(theRequest.Rest);
			if (rest == "about" && theRequest.Method == "GET") {
				return Response.Json(200, new JObject {
					["kind"] = "drive#about", ["rootFolderId"] = "root", ["quotaType"] = "LIMITED",
					["quotaBytesTotal"] = "" + (1L << 40), ["quotaBytesUsed"] = "" + _drive.UsedBytes(), ["quotaBytesUsedAggregate"] = "" + _drive.UsedBytes(),
					["user"] = new JObject { ["emailAddress"] = Option("email") ?? "user@example.com" }
				});
			}
			if (rest == "files" && theRequest.Method == "GET") {
				return DriveList(theRequest);
			}
			if (rest == "files" && theRequest.Method == "POST") {
				JObject metadata = theRequest.Json;
				string parentId = (string)metadata["parents"]?[0]?["id"] ?? "root";
				if (_drive.Get(parentId) == null) {
					return DriveError(404, "notFound", "File not found: " + parentId);
				}
				JObject node = _drive.Add((string)metadata["title"], parentId, DriveFolderType.Equals((string)metadata["mimeType"]), null);
				return Response.Json(200, DriveFile(node));
			}
			JObject item = rest.StartsWith("files/") ? _drive.Get(rest.Substring(6)) : null;
			if (item == null) {
				return DriveError(404, "notFound", "File not found: " + rest);
			}
			if (theRequest.Method == "DELETE") {
				_drive.Remove(item);
				return Response.Text(204, "");
			}
			// Any alt value returns the bytes here. Google Drive returns the bytes only for
			// alt=media and gives metadata for alt=json.
			if (theRequest.Method == "GET" && theRequest.QueryParams.ContainsKey("alt")) {
				return ObjectStore.Content(theRequest, _drive.Data(item), "application/octet-stream");
			}
			if (theRequest.Method == "GET") {
				return Response.Json(200, DriveFile(item));
			}
			return DriveError(400, "badRequest", "Unsupported: " + theRequest.Method + " " + rest);
		}

		private Response DriveList(Request theRequest)
		{
			Dictionary<string, string> query = theRequest.QueryParams;
			string q = query.ContainsKey("q") ? query["q"] : "";
			Match parent = Regex.Match(q, @"'((?:[^'\\]|\\.)*)' in parents");
			Match title = Regex.Match(q, @"title contains '((?:[^'\\]|\\.)*)'");
			// A q without a parent clause is refused here. Google Drive's files.list accepts any
			// query, or none.
			if (!parent.Success) {
				return DriveError(400, "invalid", "Invalid Value: q");
			}
			string parentId = Regex.Unescape(parent.Groups[1].Value);
			string prefix = title.Success ? Regex.Replace(title.Groups[1].Value, @"\\(.)", "$1") : "";
			List<JObject> children = _drive.Children(parentId).Where(n => ((string)n["name"]).StartsWith(prefix, StringComparison.Ordinal)).ToList();
			// Pages hold at most 3 items whatever maxResults asks, and the page token is the plain
			// offset of the next item (3, 6, ...). Google Drive has a default of 100, a larger
			// maximum and opaque tokens.
			int maxResults = query.ContainsKey("maxResults") ? Math.Min(3, int.Parse(query["maxResults"])) : 3;
			int start = query.ContainsKey("pageToken") ? int.Parse(query["pageToken"]) : 0;
			JObject result = new JObject { ["kind"] = "drive#fileList", ["items"] = new JArray(children.Skip(start).Take(maxResults).Select(DriveFile)) };
			if (start + maxResults < children.Count) {
				result["nextPageToken"] = "" + (start + maxResults);
			}
			return Response.Json(200, result);
		}

		private Response DriveUpload(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return DriveError(401, "authError", "Invalid Credentials");
			}
			string rest = Uri.UnescapeDataString(theRequest.Rest);
			string uploadType = theRequest.QueryParams.ContainsKey("uploadType") ? theRequest.QueryParams["uploadType"] : "";
			if (theRequest.Method == "POST" && rest == "" && uploadType == "multipart") {
				var parts = MultipartParts(theRequest);
				JObject metadata = JObject.Parse(System.Text.Encoding.UTF8.GetString(parts[0].Value));
				string parentId = (string)metadata["parents"]?[0]?["id"] ?? "root";
				if (_drive.Get(parentId) == null) {
					return DriveError(404, "notFound", "File not found: " + parentId);
				}
				return Response.Json(200, DriveFile(_drive.Add((string)metadata["title"], parentId, false, parts[1].Value)));
			}
			JObject item = rest.StartsWith("/") ? _drive.Get(rest.Substring(1)) : null;
			if ((theRequest.Method == "PUT" || theRequest.Method == "PATCH") && uploadType == "media") {
				if (item == null) {
					return DriveError(404, "notFound", "File not found: " + rest);
				}
				_drive.SetData(item, theRequest.Body);
				return Response.Json(200, DriveFile(item));
			}
			return DriveError(400, "badRequest", "Unsupported upload: " + theRequest.Method + " " + rest + " " + uploadType);
		}
	}
}
