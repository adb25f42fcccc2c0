// Dropbox (API v2), a small working replacement written for this project from the agent's calls
// (Dropbox, DropboxRequest, DropboxFolderLister): users/get_current_account, users/get_space_usage,
// files/create_folder, files/list_folder and list_folder/continue (cursor paging), files/move,
// files/delete on api.dropboxapi.com; files/upload and files/download (Dropbox-API-Arg, Range) on
// content.dropboxapi.com. Files are kept in dropbox/files (PathStore); content_hash is Dropbox's
// content hash (SHA-256 of the SHA-256s of each 4 MiB block) of the bytes held. Every call needs a
// bearer token the OAuth stand-in gave or knows (--access-token).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Cloud
	{
		/// <summary>
		/// Pages hold three entries and list_folder's limit and recursive arguments are ignored, so
		/// only a folder's direct children are listed; Dropbox pages are larger and can list a
		/// whole tree.
		/// </summary>
		private const int DropboxPageSize = 3;
		private PathStore _dropbox;

		private void RegisterDropbox()
		{
			_dropbox = new PathStore(Path.Combine(Folder("dropbox"), "files"));
			Register("api.dropboxapi.com", "POST", "/2/*", DropboxCall);
			Register("content.dropboxapi.com", "POST", "/2/*", DropboxCall);
		}

		public static string DropboxContentHash(byte[] theData)
		{
			using (SHA256 sha = SHA256.Create()) {
				List<byte> blockHashes = new List<byte>();
				for (int offset = 0; offset < theData.Length; offset += 4 << 20) {
					blockHashes.AddRange(sha.ComputeHash(theData, offset, Math.Min(4 << 20, theData.Length - offset)));
				}
				return string.Concat(sha.ComputeHash(blockHashes.ToArray()).Select(b => b.ToString("x2")));
			}
		}

		private static Response DropboxError(int theStatus, string theSummary, JObject theError)
		{
			return Response.Json(theStatus, new JObject { ["error_summary"] = theSummary, ["error"] = theError });
		}

		private static Response DropboxPathError(string theTag, string theReason)
		{
			return DropboxError(409, theTag + "/" + theReason + "/", new JObject { [".tag"] = theTag, [theTag] = new JObject { [".tag"] = theReason } });
		}

		private JObject DropboxMetadata(string thePath)
		{
			string local = _dropbox.Local(thePath);
			string path = PathStore.Normal(thePath);
			// The id is derived from the lower-case path, so it changes when an item moves, unlike
			// Dropbox, whose ids stay with a file or folder.
			JObject metadata = new JObject { ["name"] = Path.GetFileName(local), ["path_lower"] = path.ToLowerInvariant(), ["path_display"] = path, ["id"] = "id:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(path.ToLowerInvariant())) };
			if (Directory.Exists(local)) {
				metadata.AddFirst(new JProperty(".tag", "folder"));
				return metadata;
			}
			byte[] data = File.ReadAllBytes(local);
			string modified = File.GetLastWriteTimeUtc(local).ToString("yyyy-MM-ddTHH:mm:ssZ");
			metadata.AddFirst(new JProperty(".tag", "file"));
			metadata["client_modified"] = modified;
			metadata["server_modified"] = modified;
			metadata["rev"] = File.GetLastWriteTimeUtc(local).Ticks.ToString("x");
			metadata["size"] = data.Length;
			metadata["content_hash"] = DropboxContentHash(data);
			return metadata;
		}

		private Response DropboxCall(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return DropboxError(401, "invalid_access_token/", new JObject { [".tag"] = "invalid_access_token" });
			}
			string call = theRequest.Rest;
			JObject arg = theRequest.Header("Dropbox-API-Arg") != null ? JObject.Parse(theRequest.Header("Dropbox-API-Arg"))
				: theRequest.Body.Length > 0 && call != "files/upload" ? theRequest.Json : new JObject();
			string path = (string)arg["path"];
			string local = path == null ? null : _dropbox.Local(path);
			lock (_dropbox) {
				switch (call) {
					case "users/get_current_account":
						return Response.Json(200, new JObject { ["account_id"] = "dbid:standin", ["email"] = Option("email") ?? "user@example.com", ["name"] = new JObject { ["display_name"] = "Stand-in User" } });
					case "users/get_space_usage":
						// The allocation is a fixed individual quota of one TiB, whatever the
						// account.
						return Response.Json(200, new JObject { ["used"] = _dropbox.UsedBytes(), ["allocation"] = new JObject { [".tag"] = "individual", ["allocated"] = 1L << 40 } });
					case "files/create_folder":
					case "files/create_folder_v2":
						if (File.Exists(local) || Directory.Exists(local)) {
							string kind = Directory.Exists(local) ? "folder" : "file";
							return DropboxError(409, "path/conflict/" + kind + "/", new JObject { [".tag"] = "path", ["path"] = new JObject { [".tag"] = "conflict", ["conflict"] = new JObject { [".tag"] = kind } } });
						}
						Directory.CreateDirectory(local);
						return Response.Json(200, call.EndsWith("v2") ? new JObject { ["metadata"] = DropboxMetadata(path) } : DropboxMetadata(path));
					case "files/list_folder":
					case "files/list_folder/continue":
						int start = 0;
						if (call.EndsWith("continue")) {
							string[] cursor = Encoding.UTF8.GetString(Convert.FromBase64String((string)arg["cursor"])).Split('\n');
							path = cursor[0];
							local = _dropbox.Local(path);
							start = int.Parse(cursor[1]);
						}
						if (!Directory.Exists(local)) {
							return DropboxPathError("path", File.Exists(local) ? "not_folder" : "not_found");
						}
						List<string> entries = PathStore.Entries(local);
						bool more = start + DropboxPageSize < entries.Count;
						return Response.Json(200, new JObject {
							["entries"] = new JArray(entries.Skip(start).Take(DropboxPageSize).Select(e => DropboxMetadata(PathStore.Normal(path) + "/" + Path.GetFileName(e)))),
							["cursor"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(path + "\n" + (start + DropboxPageSize))),
							["has_more"] = more
						});
					// Upload ignores mode and autorename and always overwrites; in Dropbox the
					// default mode, add, refuses to replace an existing file with different
					// content.
					case "files/upload":
						if (Directory.Exists(local)) {
							return DropboxError(409, "path/conflict/folder/", new JObject { [".tag"] = "path", ["reason"] = new JObject { [".tag"] = "conflict" } });
						}
						Directory.CreateDirectory(Path.GetDirectoryName(local));
						File.WriteAllBytes(local, theRequest.Body);
						return Response.Json(200, DropboxMetadata(path));
					case "files/download":
						if (!File.Exists(local)) {
							return DropboxPathError("path", "not_found");
						}
						Response download = ObjectStore.Content(theRequest, File.ReadAllBytes(local), "application/octet-stream");
						download.Headers["Dropbox-API-Result"] = DropboxMetadata(path).ToString(Formatting.None);
						return download;
					case "files/move":
					case "files/move_v2":
						string fromLocal = _dropbox.Local((string)arg["from_path"]);
						string toLocal = _dropbox.Local((string)arg["to_path"]);
						if (!File.Exists(fromLocal) && !Directory.Exists(fromLocal)) {
							return DropboxPathError("from_lookup", "not_found");
						}
						if (File.Exists(toLocal) || Directory.Exists(toLocal)) {
							return DropboxPathError("to", "conflict");
						}
						Directory.CreateDirectory(Path.GetDirectoryName(toLocal));
						if (Directory.Exists(fromLocal)) {
							Directory.Move(fromLocal, toLocal);
						} else {
							File.Move(fromLocal, toLocal);
						}
						return Response.Json(200, call.EndsWith("v2") ? new JObject { ["metadata"] = DropboxMetadata((string)arg["to_path"]) } : DropboxMetadata((string)arg["to_path"]));
					case "files/delete":
					case "files/delete_v2":
						if (!File.Exists(local) && !Directory.Exists(local)) {
							return DropboxPathError("path_lookup", "not_found");
						}
						JObject deleted = DropboxMetadata(path);
						if (Directory.Exists(local)) {
							Directory.Delete(local, true);
						} else {
							File.Delete(local);
						}
						return Response.Json(200, call.EndsWith("v2") ? new JObject { ["metadata"] = deleted } : deleted);
				}
			}
			return DropboxError(400, "unsupported/", new JObject { [".tag"] = "other" });
		}
	}
}
