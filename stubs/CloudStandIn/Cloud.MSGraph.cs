// Microsoft Graph v1.0 drives (OneDrive "/me/drive", SharePoint "/drive"), a small working
// replacement written for this project from the agent's calls (MSGraph, MSGraphRequest,
// MSGraphFolderLister): /me, the drive (quota from the bytes held), children of root or of
// "root:/path:" ($skiptoken paging with @odata.nextLink), folder create (409 nameAlreadyExists),
// ":/content" download (Range), ":/createUploadSession" with its upload URL taking the chunks in
// order (Content-Range; the last answers the item), PATCH move/rename by parentReference.path,
// DELETE. Each drive is a folder under msgraph/ (PathStore); file.hashes.quickXorHash is computed
// from the bytes held. Every call needs a bearer token from the OAuth stand-in.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Cloud
	{
		/// <summary>
		/// Children pages hold 3 entries whatever $top asks, whereas Microsoft Graph honours $top.
		/// </summary>
		private const int GraphPageSize = 3;
		private readonly Dictionary<string, PathStore> _graphDrives = new Dictionary<string, PathStore>();

		private void RegisterMSGraph()
		{
			_graphDrives["/me/drive"] = new PathStore(Path.Combine(Folder("msgraph"), "onedrive"));
			_graphDrives["/drive"] = new PathStore(Path.Combine(Folder("msgraph"), "sharepoint"));
			Directory.CreateDirectory(Path.Combine(Folder("msgraph"), "uploads"));
			Register("graph.microsoft.com", "*", "/v1.0/*", GraphCall);
			Register("api.onedrive.com", "PUT", "/rup/*", GraphUploadChunk);
		}

		// QuickXorHash: each byte XORed into a 160-bit block at bit (11 * index) mod 160, the
		// length XORed into the last 8 bytes; base64.
		public static string QuickXorHash(byte[] theData)
		{
			byte[] hash = new byte[20];
			for (long i = 0; i < theData.Length; i++) {
				int bit = (int)((i * 11) % 160);
				int index = bit / 8, shift = bit % 8;
				int value = theData[i] << shift;
				hash[index] ^= (byte)value;
				hash[(index + 1) % 20] ^= (byte)(value >> 8);
			}
			byte[] length = BitConverter.GetBytes((long)theData.Length);
			for (int i = 0; i < 8; i++) {
				hash[12 + i] ^= length[i];
			}
			return Convert.ToBase64String(hash);
		}

		private static Response GraphError(int theStatus, string theCode, string theMessage)
		{
			return Response.Json(theStatus, new JObject { ["error"] = new JObject { ["code"] = theCode, ["message"] = theMessage } });
		}

		private JObject GraphItem(string theDrive, string thePath)
		{
			string local = _graphDrives[theDrive].Local(thePath);
			string path = PathStore.Normal(thePath);
			string parent = path == "/" ? "" : path.Substring(0, path.LastIndexOf('/'));
			// The id is the item's path in base64 without padding, so renaming or moving an item
			// changes its id. In Microsoft Graph an item keeps its id.
			JObject item = new JObject {
				["id"] = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(path)).TrimEnd('='), ["name"] = path == "/" ? "root" : Path.GetFileName(local),
				["lastModifiedDateTime"] = IsoDate(Directory.Exists(local) ? Directory.GetLastWriteTimeUtc(local) : File.GetLastWriteTimeUtc(local)),
				["parentReference"] = new JObject { ["path"] = theDrive + "/root:" + parent }
			};
			if (Directory.Exists(local)) {
				// Folders report size 0 here, whereas Microsoft Graph gives a folder's size as the
				// total of its contents.
				item["size"] = 0;
				item["folder"] = new JObject { ["childCount"] = PathStore.Entries(local).Count };
			} else {
				byte[] data = File.ReadAllBytes(local);
				item["size"] = data.Length;
				item["file"] = new JObject { ["mimeType"] = "application/octet-stream", ["hashes"] = new JObject { ["quickXorHash"] = QuickXorHash(data) } };
			}
			return item;
		}

		private Response GraphCall(Request theRequest)
		{
			if (!IsAuthorized(theRequest)) {
				return GraphError(401, "InvalidAuthenticationToken", "Access token is empty or invalid.");
			}
			string rest = "/" + Uri.UnescapeDataString(theRequest.Rest);
			// /me answers a fixed id and display name, with the mail taken from --email.
			if (rest.TrimEnd('/') == "/me") {
				string email = Option("email") ?? "user@example.com";
				return Response.Json(200, new JObject { ["id"] = "standin", ["displayName"] = "Stand-in User", ["mail"] = email, ["userPrincipalName"] = email });
			}
			string drive = rest.StartsWith("/me/drive") ? "/me/drive" : rest.StartsWith("/drive") ? "/drive" : null;
			if (drive == null) {
				return GraphError(400, "invalidRequest", "Unsupported: " + rest);
			}
			PathStore store = _graphDrives[drive];
			string s = rest.Substring(drive.Length);
			if (s == "" && theRequest.Method == "GET") {
				long used = store.UsedBytes(), total = 1L << 40;
				return Response.Json(200, new JObject { ["id"] = drive, ["driveType"] = drive == "/drive" ? "business" : "personal",
					["quota"] = new JObject { ["total"] = total, ["used"] = used, ["remaining"] = total - used, ["deleted"] = 0, ["state"] = "normal" } });
			}
			// "/root", "/root/children", "/root:/a/b", "/root:/a/b:/children", ":/content", ":/createUploadSession"
			if (!s.StartsWith("/root")) {
				return GraphError(400, "invalidRequest", "Unsupported: " + rest);
			}
			s = s.Substring(5);
			string path = "/", action = "";
			if (s.StartsWith(":")) {
				int end = s.IndexOf(":", 1);
				path = PathStore.Normal(end < 0 ? s.Substring(1) : s.Substring(1, end - 1));
				action = end < 0 ? "" : s.Substring(end + 1).TrimStart('/');
			} else {
				action = s.TrimStart('/');
			}
			string local = store.Local(path);
			bool exists = File.Exists(local) || Directory.Exists(local);
			lock (store) {
				if (action == "children" && theRequest.Method == "GET") {
					if (!Directory.Exists(local)) {
						return GraphError(404, "itemNotFound", "Item does not exist");
					}
					List<string> entries = PathStore.Entries(local);
					Dictionary<string, string> query = theRequest.QueryParams;
					int start = query.ContainsKey("$skiptoken") ? int.Parse(query["$skiptoken"]) : 0;
					JObject page = new JObject { ["value"] = new JArray(entries.Skip(start).Take(GraphPageSize).Select(e => GraphItem(drive, path + "/" + Path.GetFileName(e)))) };
					if (start + GraphPageSize < entries.Count) {
						string itemPath = path == "/" ? "/root" : "/root:" + Uri.EscapeUriString(path) + ":";
						page["@odata.nextLink"] = "https://graph.microsoft.com/v1.0" + drive + itemPath + "/children?top=1000&$skiptoken=" + (start + GraphPageSize);
					}
					return Response.Json(200, page);
				}
				if (action == "children" && theRequest.Method == "POST") {
					JObject body = theRequest.Json;
					string newPath = PathStore.Normal(path + "/" + (string)body["name"]);
					string newLocal = store.Local(newPath);
					if (!Directory.Exists(local)) {
						return GraphError(404, "itemNotFound", "Item does not exist");
					}
					if (File.Exists(newLocal) || Directory.Exists(newLocal)) {
						return GraphError(409, "nameAlreadyExists", "The specified item name already exists.");
					}
					Directory.CreateDirectory(newLocal);
					return Response.Json(201, GraphItem(drive, newPath));
				}
				if (action == "content" && theRequest.Method == "GET") {
					// The bytes are answered directly, whereas Microsoft Graph answers GET
					// :/content with a 302 redirect to a download URL.
					return File.Exists(local) ? ObjectStore.Content(theRequest, File.ReadAllBytes(local), "application/octet-stream") : GraphError(404, "itemNotFound", "Item does not exist");
				}
				if (action == "createUploadSession" && theRequest.Method == "POST") {
					if (Directory.Exists(local)) {
						return GraphError(409, "nameAlreadyExists", "A folder has that name.");
					}
					string session = Guid.NewGuid().ToString("N");
					string sessionFile = Path.Combine(Folder("msgraph"), "uploads", session);
					File.WriteAllText(sessionFile + ".json", new JObject { ["drive"] = drive, ["path"] = path }.ToString());
					File.WriteAllBytes(sessionFile + ".part", new byte[0]);
					// The request body, such as conflictBehavior, is ignored. The
					// expirationDateTime is only reported: GraphUploadChunk never checks it, so a
					// session here never expires, unlike one in Microsoft Graph.
					return Response.Json(200, new JObject { ["uploadUrl"] = "https://api.onedrive.com/rup/" + session, ["expirationDateTime"] = IsoDate(DateTime.UtcNow.AddDays(1)), ["nextExpectedRanges"] = new JArray("0-") });
				}
				if (action == "" && theRequest.Method == "GET") {
					return exists ? Response.Json(200, GraphItem(drive, path)) : GraphError(404, "itemNotFound", "Item does not exist");
				}
				if (action == "" && theRequest.Method == "DELETE") {
					if (!exists || path == "/") {
						return GraphError(404, "itemNotFound", "Item does not exist");
					}
					if (Directory.Exists(local)) {
						Directory.Delete(local, true);
					} else {
						File.Delete(local);
					}
					return Response.Text(204, "");
				}
				if (action == "" && theRequest.Method == "PATCH") {
					if (!exists || path == "/") {
						return GraphError(404, "itemNotFound", "Item does not exist");
					}
					JObject body = theRequest.Json;
					string toDir = path.Substring(0, path.LastIndexOf('/'));
					// Only parentReference.path picks the destination. parentReference.id, which
					// Microsoft Graph also accepts, is ignored here, so such a PATCH renames the
					// item in place.
					string parentPath = (string)body["parentReference"]?["path"];
					if (parentPath != null) {
						int root = parentPath.IndexOf("root:");
						toDir = root < 0 ? "/" : parentPath.Substring(root + 5);
					}
					string toPath = PathStore.Normal(toDir + "/" + ((string)body["name"] ?? Path.GetFileName(local)));
					string toLocal = store.Local(toPath);
					if (!Directory.Exists(store.Local(toDir))) {
						return GraphError(404, "itemNotFound", "Parent does not exist");
					}
					if (File.Exists(toLocal) || Directory.Exists(toLocal)) {
						return GraphError(409, "nameAlreadyExists", "The specified item name already exists.");
					}
					if (Directory.Exists(local)) {
						Directory.Move(local, toLocal);
					} else {
						File.Move(local, toLocal);
					}
					return Response.Json(200, GraphItem(drive, toPath));
				}
			}
			return GraphError(400, "invalidRequest", "Unsupported: " + theRequest.Method + " " + rest);
		}

		// One chunk of an upload session: "Content-Range: bytes FROM-TO/TOTAL", FROM being the
		// bytes received so far. 202 with the next expected range; the last chunk writes the file.
		private Response GraphUploadChunk(Request theRequest)
		{
			string sessionFile = Path.Combine(Folder("msgraph"), "uploads", theRequest.Rest);
			if (theRequest.Rest.Contains("/") || !File.Exists(sessionFile + ".json")) {
				return GraphError(404, "itemNotFound", "The upload session was not found.");
			}
			string[] range = (theRequest.Header("Content-Range") ?? "").Replace("bytes ", "").Split('-', '/');
			long from = long.Parse(range[0]), to = long.Parse(range[1]), total = long.Parse(range[2]);
			long have = new FileInfo(sessionFile + ".part").Length;
			if (from != have || to - from + 1 != theRequest.Body.Length || to >= total) {
				return GraphError(416, "invalidRange", "Expected bytes " + have + "-");
			}
			using (FileStream part = new FileStream(sessionFile + ".part", FileMode.Append)) {
				part.Write(theRequest.Body, 0, theRequest.Body.Length);
			}
			if (to + 1 < total) {
				return Response.Json(202, new JObject { ["expirationDateTime"] = IsoDate(DateTime.UtcNow.AddDays(1)), ["nextExpectedRanges"] = new JArray((to + 1) + "-") });
			}
			JObject session = JObject.Parse(File.ReadAllText(sessionFile + ".json"));
			PathStore store = _graphDrives[(string)session["drive"]];
			string local = store.Local((string)session["path"]);
			lock (store) {
				Directory.CreateDirectory(Path.GetDirectoryName(local));
				bool existed = File.Exists(local);
				File.Copy(sessionFile + ".part", local, true);
				File.Delete(sessionFile + ".part");
				File.Delete(sessionFile + ".json");
				return Response.Json(existed ? 200 : 201, GraphItem((string)session["drive"], (string)session["path"]));
			}
		}
	}
}
