/*
 * Calls the Drive v2 REST API for the item operations a backup target needs, each through a
 * GoogleDriveRequest built from the account email and the refresh token. Listing runs a
 * GoogleDriveFolderLister on the directory's item id and folds the results into a map keyed by
 * name. Folder creation and new-file uploads send JSON metadata that names the parent id, and
 * ItemFromResponse turns the file resource sent back into an Item. Reads, deletes and the quota
 * lookup address items by id or use the about resource; paths appear only in log messages.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	/// <summary>
	/// Google Drive over the Drive v2 API. Items are addressed by file id; a directory's children
	/// are the files whose parents include it. Titles need not be unique, so a listing merges
	/// same-named items.
	/// </summary>
	public class GoogleDrive
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private const string FOLDER_MIME_TYPE = "application/vnd.google-apps.folder";
		private const string FILE_MIME_TYPE = "application/octet-stream";

		/// <summary>
		/// Passed unchanged, together with the refresh token, to every request and lister built
		/// here.
		/// </summary>
		private string emailAddress;
		private string refreshToken;

		public static string GetErrorDomain() {
			return GoogleDriveConstants.ErrorDomain;
		}

		public GoogleDrive(string theEmailAddress, string theRefreshToken) {
			emailAddress = theEmailAddress;
			refreshToken = theRefreshToken;
		}

		/// <summary>
		/// The account's "about" resource: user, quota and root folder id.
		/// </summary>
		public JToken GetAbout(TargetConnectionDelegate theTCD, ref FError error) {
			GoogleDriveRequest request = new GoogleDriveRequest(emailAddress, "GET", "/drive/v2/about", null, refreshToken);
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				if (!request.Execute(null, 0, 0, responseBodyStream, null, theTCD, ref error)) {
					return null;
				}
				return ParseJSON(responseBodyStream, ref error);
			}
		}

		/// <summary>
		/// Of same-named items the last modified file (or the first folder) is kept, and
		/// duplicatesWereMerged is set.
		/// </summary>
		public Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error) {
			// The lister works from the directory's Drive file id, so theDirectoryItem must carry
			// an ItemId; the path only labels log lines.
			GoogleDriveFolderLister lister = new GoogleDriveFolderLister(emailAddress, refreshToken, theDirectoryItem.ItemId, null);
			List<Item> items = lister.GetGoogleDriveItems(theTCD, ref error);
			if (items == null) {
				return null;
			}
			// The flag is reset only after a listing succeeds, so after a failure the caller's
			// value is left untouched.
			duplicatesWereMerged = false;
			Dictionary<string, Item> ret = new Dictionary<string, Item>();
			foreach (Item item in items) {
				Item existing;
				if (ret.TryGetValue(item.Name, out existing)) {
					log.Warn("found duplicate item '" + item.Name + "' in " + theDirectoryPath);
					duplicatesWereMerged = true;
					// A directory already stored under a name always stays. Otherwise the newer
					// modification time wins, and a tie keeps the first item. For example, two
					// files named "a" modified at t1 < t2 leave the t2 file, whichever of them is
					// listed first.
					if (existing.IsDirectory || item.UtcFileLastModified <= existing.UtcFileLastModified) {
						continue;
					}
				}
				ret[item.Name] = item;
			}
			return ret;
		}

		public Item CreateDirectory(string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
			log.Debug("GoogleDrive: creating directory " + thePath);
			// Drive v2 takes parents as a list of objects, each carrying an id. The folder MIME
			// type is what makes the new file a folder.
			string metadata = JsonConvert.SerializeObject(new Dictionary<string, object>() {
				{ "title", theName },
				{ "mimeType", FOLDER_MIME_TYPE },
				{ "parents", new object[] { new Dictionary<string, string>() { { "id", theDirectoryItem.ItemId } } } }
			});
			GoogleDriveRequest request = new GoogleDriveRequest(emailAddress, "POST", "/drive/v2/files", null, refreshToken);
			request.SetRequestHeader("Content-Type", "application/json");
			using (MemoryStream requestBodyStream = new MemoryStream(Encoding.UTF8.GetBytes(metadata))) {
				using (MemoryStream responseBodyStream = new MemoryStream()) {
					if (!request.Execute(requestBodyStream, 0, requestBodyStream.Length, responseBodyStream, null, theTCD, ref error)) {
						return null;
					}
					return ItemFromResponse(responseBodyStream, ref error);
				}
			}
		}

		public bool RemoveItemById(string theItemId, TargetConnectionDelegate theTCD, ref FError error) {
			log.Debug("GoogleDrive: deleting item " + theItemId);
			// The id is escaped so that it forms exactly one path segment.
			GoogleDriveRequest request = new GoogleDriveRequest(emailAddress, "DELETE", "/drive/v2/files/" + Uri.EscapeDataString(theItemId), null, refreshToken);
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				return request.Execute(null, 0, 0, responseBodyStream, null, theTCD, ref error);
			}
		}

		public bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			log.Debug("GoogleDrive: getting contents of " + theFullPath);
			// alt=media asks for the file's content and not its metadata, which is why the item
			// id, not the path, selects the file.
			GoogleDriveRequest request = new GoogleDriveRequest(emailAddress, "GET", "/drive/v2/files/" + Uri.EscapeDataString(theItem.ItemId), "alt=media", refreshToken);
			// A length of zero fetches the whole file; the range end is inclusive.
			if (length > 0) {
				// For example, offset 100 with length 50 requests bytes 100 through 149.
				request.AddRange(offset, offset + length - 1);
			}
			return request.Execute(null, 0, 0, theOutBuffer, theDTD, theTCD, ref error);
		}

		/// <summary>
		/// An existing item gets its content replaced in one upload; otherwise one multipart
		/// upload creates the file with its title and parent, so no empty file is left behind.
		/// </summary>
		public Item CreateOrOverwriteFileItemAtomically(MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			log.Debug("GoogleDrive: creating " + theFullPath);
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				if (theExistingItem != null && theExistingItem.ItemId != null) {
					// A PUT with uploadType=media replaces only the content, so the id, title and
					// parents stay as they were.
					GoogleDriveRequest request = new GoogleDriveRequest(emailAddress, "PUT", "/upload/drive/v2/files/" + Uri.EscapeDataString(theExistingItem.ItemId), "uploadType=media", refreshToken);
					request.SetRequestHeader("Content-Type", FILE_MIME_TYPE);
					if (!request.Execute(stream, offset, length, responseBodyStream, theDTD, theTCD, ref error)) {
						return null;
					}
				} else {
					// A random GUID in the boundary makes it unlikely that the boundary text
					// appears inside the metadata or the file bytes.
					string boundary = "-------" + Guid.NewGuid().ToString("N");
					string metadata = JsonConvert.SerializeObject(new Dictionary<string, object>() {
						{ "title", theName },
						{ "mimeType", FILE_MIME_TYPE },
						{ "parents", new object[] { new Dictionary<string, string>() { { "id", theDirectoryItem.ItemId } } } }
					});
					using (MemoryStream body = new MemoryStream()) {
						// The first part is the JSON metadata. The media part's headers follow
						// right after it, and the file bytes come next.
						byte[] head = Encoding.UTF8.GetBytes("--" + boundary + "\r\nContent-Type: application/json; charset=UTF-8\r\n\r\n" + metadata + "\r\n--" + boundary + "\r\nContent-Type: " + FILE_MIME_TYPE + "\r\n\r\n");
						body.Write(head, 0, head.Length);
						// Copying starts at offset, which moves the caller's stream position, and
						// stops after exactly length bytes.
						stream.Position = offset;
						byte[] buf = new byte[65536];
						for (long copied = 0; copied < length; ) {
							// Each read is capped at the buffer size or at the bytes still wanted,
							// whichever is smaller, so the cast to int never overflows.
							int nRead = stream.Read(buf, 0, (int)Math.Min(buf.Length, length - copied));
							// A stream shorter than offset plus length ends the upload with an
							// error before anything is sent.
							if (nRead <= 0) {
								error = new FError(GetErrorDomain(), -1, "unexpected end of upload stream");
								return null;
							}
							body.Write(buf, 0, nRead);
							copied += nRead;
						}
						// The closing boundary with its trailing "--" ends the multipart body.
						byte[] tail = Encoding.UTF8.GetBytes("\r\n--" + boundary + "--\r\n");
						body.Write(tail, 0, tail.Length);
						GoogleDriveRequest request = new GoogleDriveRequest(emailAddress, "POST", "/upload/drive/v2/files", "uploadType=multipart", refreshToken);
						request.SetRequestHeader("Content-Type", "multipart/related; boundary=" + boundary);
						// The whole assembled body is sent, both boundaries included, so the
						// transfer delegate sees more bytes than the file's length.
						if (!request.Execute(body, 0, body.Length, responseBodyStream, theDTD, theTCD, ref error)) {
							return null;
						}
					}
				}
				// Both branches receive a Drive file resource, which is parsed the same way.
				return ItemFromResponse(responseBodyStream, ref error);
			}
		}

		/// <summary>
		/// Free space from the account quota; an unlimited quota reports ulong.MaxValue.
		/// </summary>
		public ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
			JToken about = GetAbout(theTCD, ref error);
			if (about == null) {
				return null;
			}
			try {
				// An unlimited quota has no total to subtract from, so the largest value is
				// reported.
				if ("UNLIMITED".Equals(about.Value<string>("quotaType"))) {
					return ulong.MaxValue;
				}
				long total = about.Value<long>("quotaBytesTotal");
				// quotaBytesUsedAggregate is preferred when present. Math.Max runs before the
				// cast, so usage above the total gives 0: for example, a total of 1000 and usage
				// of 1200 gives 0 and not a huge wrapped ulong.
				long used = about["quotaBytesUsedAggregate"] != null ? about.Value<long>("quotaBytesUsedAggregate") : about.Value<long>("quotaBytesUsed");
				return (ulong)Math.Max(0, total - used);
			} catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, "failed to read quota: " + e.Message);
				return null;
			}
		}

		private Item ItemFromResponse(MemoryStream theResponseBody, ref FError error) {
			JToken json = ParseJSON(theResponseBody, ref error);
			if (json == null) {
				return null;
			}
			Item item = new Item();
			item.ItemId = json.Value<string>("id");
			item.Name = json.Value<string>("title");
			item.IsDirectory = FOLDER_MIME_TYPE.Equals(json.Value<string>("mimeType"));
			JToken parents = json["parents"];
			if (parents != null && parents.HasValues) {
				// Only the first parent's id is kept.
				item.ParentId = parents[0].Value<string>("id");
			}
			if (!item.IsDirectory) {
				if (json["fileSize"] != null) {
					item.FileSize = json.Value<ulong>("fileSize");
				}
				// Json.NET reads the ISO 8601 date as a DateTime already.
				item.UtcFileLastModified = json["modifiedDate"] != null ? ((DateTime)json["modifiedDate"]).ToUniversalTime() : DateTime.UtcNow;
				if (json["md5Checksum"] != null) {
					// The "md5:" prefix records which algorithm produced the checksum.
					item.Checksum = "md5:" + json.Value<string>("md5Checksum");
				}
			}
			return item;
		}

		private static JToken ParseJSON(MemoryStream theResponseBody, ref FError error) {
			try {
				// ToArray reads the whole buffer, whatever its position, and the bytes are decoded
				// as UTF-8.
				return JToken.Parse(Encoding.UTF8.GetString(theResponseBody.ToArray()));
			} catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, "failed to parse Google Drive response: " + e.Message);
				return null;
			}
		}
	}
}
