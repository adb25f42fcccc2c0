/*
 * Implements the ItemFS storage interface on top of Microsoft Graph drive endpoints, addressing
 * every item by its path under the drive root: with a "/me" prefix when isSharePoint is false, and
 * without it when it is true. Each operation builds an MSGraphRequest with the stored refresh
 * token, runs it through the TargetConnectionDelegate, and turns the JSON reply into Item values
 * or an FError whose codes come from MSGraphErrorResult. Directory listing is handed to
 * MSGraphFolderLister, which follows paging links. File writes open an upload session, send the
 * bytes in fixed-size chunks, then compare the server's hash with one computed locally, and
 * CreateOrOverwriteFileItemAtomically wraps that in a bounded retry loop.
 */
using System;
using System.Text;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;
using log4net;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;

namespace Selrinor
{
	public class MSGraph : ItemFS
	{
		private static readonly ILog log = LogManager.GetLogger (MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Passed unchanged to every MSGraphRequest and MSGraphFolderLister this class creates.
		/// </summary>
		private string refreshToken;
		/// <summary>
		/// Chooses the URL root: false gives paths like "/me/drive/root:/a.txt", true gives
		/// "/drive/root:/a.txt".
		/// </summary>
		private bool isSharePoint;
		private const int CACHE_EXPIRATION_SECONDS = 36000;
		/// <summary>
		/// Used both as the loop step and as the cap on each chunk's length in
		/// DoCreateOrOverwriteFileItemAtomically.
		/// </summary>
		private const int UPLOAD_SESSION_CHUNK_SIZE = 640 * 1024;
		/// <summary>
		/// Limit on counted retries in CreateOrOverwriteFileItemAtomically; transient errors do not
		/// count against it.
		/// </summary>
		private const int MAX_FILE_OVERWRITE_TRIES = 8;

		/// <summary>
		/// Domain of the FErrors built here, in MSGraphErrorResult and in MSGraphFolderLister, so
		/// callers can test codes with IsErrorWithDomainAndCode.
		/// </summary>
		public static string GetErrorDomain() {
			return MSGraphConstants.ErrorDomain;
		}

		public MSGraph(string theRefreshToken, bool theIsSharePoint) {
			this.refreshToken = theRefreshToken;
			this.isSharePoint = theIsSharePoint;
		}

		/// <summary>
		/// Fetches the signed-in user's profile from /me/ whatever isSharePoint is, and returns it
		/// parsed; on a failed request it returns null and leaves error to the request.
		/// </summary>
		public JToken GetAbout(TargetConnectionDelegate theTCD, ref FError error) {
			MSGraphRequest request = new MSGraphRequest("GET", "https://graph.microsoft.com/v1.0", "/me/", null, refreshToken); 
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				if (!request.Execute(null, 0, 0, responseBodyStream, null, theTCD, ref error)) {
					return null;
				}
				byte[] responseBodyData = responseBodyStream.ToArray();
				string responseBodyString = System.Text.Encoding.UTF8.GetString(responseBodyData);
				log.Debug("'about' response: " + responseBodyString);
				// Invalid JSON makes JToken.Parse throw, and nothing here catches it.
				return JToken.Parse(responseBodyString);
			}
		}

		// ItemFS
		public string GetItemFSDescription() {
			return "microsoft";
		}

		/// <summary>
		/// RemoveDirectory deletes a folder with one DELETE on its path, the same request used for
		/// a file.
		/// </summary>
		public bool CanRemoveDirectoriesAtomically() {
			return true;
		}

		/// <summary>
		/// Items are addressed by path, so callers need not track folder ids.
		/// </summary>
		public bool UsesFolderIds() {
			return false;
		}

		/// <summary>
		/// Fits CreateDirectory treating nameAlreadyExists as success and uploads replacing any
		/// file of the same name.
		/// </summary>
		public bool EnforcesUniqueFilenames() {
			return true;
		}

		/// <summary>
		/// The root is built locally with no request; only Name "/" and IsDirectory are set.
		/// </summary>
		public Item GetRootDirectoryItem(TargetConnectionDelegate theTCD, ref FError error) {
			Item ret = new Item();
			ret.Name = "/";
			ret.IsDirectory = true;
			return ret;
		}

		/// <summary>
		/// Listing works from theDirectoryPath alone; duplicatesWereMerged is reported false, and
		/// the lister keeps the first item of any repeated name and logs the rest.
		/// </summary>
		public Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error) {
			log.Debug("MSGraph: getting items in " + theDirectoryPath);
			duplicatesWereMerged = false;
			MSGraphFolderLister lister = new MSGraphFolderLister(refreshToken, isSharePoint, theDirectoryPath);
			return lister.GetItemsByName(theTCD, ref error);
		}

		/// <summary>
		/// Creates the last path component as a folder in its parent by POSTing {"name": ...,
		/// "folder": {}} to the parent's children collection. An existing folder of that name
		/// counts as success, so repeating the call gives the same result.
		/// </summary>
		public Item CreateDirectory(string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
			log.Debug("MSGraph: creating directory " + thePath);
			string folderName = Strings.GetLastPathComponent(thePath);
			// An empty dictionary serializes to {}, which marks the new item as a folder.
			object folderParamObject = new Dictionary<string, string>();
			string requestBodyString = JsonConvert.SerializeObject(new Dictionary<string, object>() {
				{ "name", folderName },
				{ "folder", folderParamObject }
			});
			using (MemoryStream requestBodyStream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(requestBodyString))) {
				using (MemoryStream responseBodyStream = new MemoryStream()) {
					string fromDir = Strings.GetStringByDeletingLastPathComponent(thePath);
					// The root's children use the /drive/root/children form; any other parent is
					// addressed as root:<path>:, e.g. parent "/a" gives
					// "/me/drive/root:/a:/children".
					string theURLPath = (isSharePoint ? "" : "/me") + "/drive/root/children";
					if (!fromDir.Equals("/")) {
						theURLPath = (isSharePoint ? "" : "/me") + "/drive/root:" + fromDir + ":/children";
					}
					MSGraphRequest request = new MSGraphRequest("POST", "https://graph.microsoft.com/v1.0", theURLPath, null, refreshToken);;
					request.SetRequestHeader("Content-Type", "application/json");
					FError myError = null;
					if (!request.Execute(requestBodyStream, 0, requestBodyStream.Length, responseBodyStream, null, theTCD, ref myError)) {
						// A 409 with Graph code nameAlreadyExists means the folder is already
						// there, which is the state the caller wants; any other failure is passed
						// out in error.
						if (myError.IsErrorWithDomainAndCode(GetErrorDomain(), 409) && myError.UserInfo.GetString("MSGraphCode") != null && myError.UserInfo.GetString("MSGraphCode").Equals("nameAlreadyExists")) {
							return new Item() { Name = theName, IsDirectory = true };
						}
						error = myError;
						return null;
					}
					byte[] responseBodyData = responseBodyStream.ToArray();
					string responseBodyString = System.Text.Encoding.UTF8.GetString(responseBodyData);
					JToken responseBody = JToken.Parse(responseBodyString);
					// The returned Item is built from theName, not from the reply.
					return new Item() { Name = theName, IsDirectory = true };
				}
			}
		}

		public bool RemoveDirectory(Item theItem, Item theParentDirectoryItem, string theItemPath, TargetConnectionDelegate theTCD, ref FError error) {
			// A missing folder therefore also counts as removed, since RemoveFileItem accepts
			// error -2.
			return RemoveFileItem(theItem, theItemPath, theTCD, ref error);
		}

		/// <summary>
		/// Reads file bytes into theOutBuffer from the /content endpoint. A positive length adds an
		/// inclusive HTTP Range, so offset 100 with length 50 asks for bytes 100-149; a length of 0
		/// or less fetches the whole file.
		/// </summary>
		public bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			log.Debug("MSGraph: getting contents of " + theFullPath);
			string theURLPath = (isSharePoint ? "" : "/me") + "/drive/root:" + theFullPath + ":/content";
			MSGraphRequest request = new MSGraphRequest("GET", "https://graph.microsoft.com/v1.0", theURLPath, null, refreshToken);
			if (length > 0) {
				request.AddRange(offset, offset + length - 1);
			}
			return request.Execute(null, 0, 0, theOutBuffer, theDTD, theTCD, ref error);
		}

		/// <summary>
		/// Calls DoCreateOrOverwriteFileItemAtomically until it returns an item. Conflicts (409
		/// resourceModified or nameAlreadyExists) and 404 (upload session gone) are retried and
		/// counted; transient errors are retried uncounted while theTCD agrees; any other failure
		/// stops at once with error set. The loop runs while the count is 0 through 8, so the ninth
		/// counted failure ends it.
		/// </summary>
		public Item CreateOrOverwriteFileItemAtomically(MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			FError result_error = null;
			int tryCount = 0;
			Item result_NEW_ITEM = null;
			do {
				result_NEW_ITEM = DoCreateOrOverwriteFileItemAtomically(stream, offset, length, theName, theDirectoryItem, theExistingItem, theFullPath, theDTD, theTCD, ref result_error);
				if (result_NEW_ITEM != null) {
					break;
				}
				// A 409 keeps its HTTP number through MSGraphErrorResult, which remaps only 403,
				// 404 and quotaLimitReached, so the Graph code in UserInfo tells the conflict
				// kinds apart.
				if (result_error.Code == 409 && result_error.UserInfo.GetString("MSGraphCode") != null && result_error.UserInfo.GetString("MSGraphCode").Equals("resourceModified")) {
					// Retry
					log.Debug("resource was modified; retrying create file " + theFullPath);
				} else if (result_error.Code == 409 && result_error.UserInfo.GetString("MSGraphCode") != null && result_error.UserInfo.GetString("MSGraphCode").Equals("nameAlreadyExists")) {
					// Retry
					log.Debug("file already exists; retrying to overwrite file " + theFullPath);
				} else if (result_error.Code == 404) {
					// Retry
					log.Debug("upload session went away; try again");
				} else if (result_error.IsTransientError()) {
					// With a null theTCD, a transient error ends the loop instead of being
					// retried.
					if (theTCD != null && theTCD.TargetConnectionShouldRetryOnTransientError(ref result_error)) {
						// Retry
					} else {
						error = result_error;
						break;
					}
				} else {
					error = result_error;
					break;
				}
				// Only non-transient retries advance tryCount, so a run of transient failures
				// lasts as long as theTCD allows.
				if (!result_error.IsTransientError()) {
					tryCount++;
				}	
			} while (tryCount <= MAX_FILE_OVERWRITE_TRIES);
			// Reached only after every counted try has failed; error gets the last failure.
			if (tryCount > MAX_FILE_OVERWRITE_TRIES) {
				log.Error("tried " + tryCount + " times to overwrite " + theFullPath);
				error = result_error;
			}
			return result_NEW_ITEM;
		}

		/// <summary>
		/// One upload attempt: POST createUploadSession with conflict behaviour replace to get an
		/// uploadUrl, PUT the range [offset, offset+length) of stream to it chunk by chunk with
		/// Content-Range headers, then read the last reply as the new drive item and check its hash
		/// against the bytes sent. Returns null with error set on any failure.
		/// </summary>
		private Item DoCreateOrOverwriteFileItemAtomically(MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			log.Debug("MSGraph: creating " + theFullPath);
		
			string theURLPath = (isSharePoint ? "" : "/me") + "/drive/root:" + theFullPath + ":/createUploadSession";
			MSGraphRequest request = new MSGraphRequest("POST", "https://graph.microsoft.com/v1.0", theURLPath, null, refreshToken);

			using (MemoryStream responseBodyStream = new MemoryStream()) {
				// See https://dev.onedrive.com/items/upload_large_files.htm
				JObject remoteItem = new JObject();
				// replace lets the session overwrite an existing file at the path instead of
				// failing on the name.
				remoteItem["@microsoft.graph.conflictBehavior"] = "replace";
				string requestBodyString = JsonConvert.SerializeObject(new JObject() {
					{"item", remoteItem}
				});
				byte[] requestBodyData = System.Text.Encoding.UTF8.GetBytes(requestBodyString);
				request.SetRequestHeader("Content-Type", "application/json");
				using (MemoryStream requestBodyStream = new MemoryStream(requestBodyData)) {
					if (!request.Execute(requestBodyStream, 0, requestBodyData.Length, responseBodyStream, theDTD, theTCD, ref error)) {
						return null;
					}
					byte[] responseBodyData = responseBodyStream.ToArray();
					JToken responseBody = JToken.Parse(System.Text.Encoding.UTF8.GetString(responseBodyData));
					Uri uploadURL = null;
					// A reply without uploadUrl casts to a null string, the Uri constructor
					// throws, and the attempt fails with code -1.
					try {
						uploadURL = new Uri((string)responseBody["uploadUrl"]);
					} catch (Exception e) {
                        log.Debug("MSGraph.OverwriteFile exception: " + e.ToString());
						error = new FError(GetErrorDomain(), -1, "missing uploadUrl in create-session response");
						return null;
					}

					// Upload file chunks
					using (MemoryStream chunkResponseBodyStream = new MemoryStream()) {
						// Every chunk except the last must be exactly UPLOAD_SESSION_CHUNK_SIZE
						// (640 KiB). A 1,500,000-byte file goes up as 655360 + 655360 + 189280
						// bytes.
						// An empty file has no chunks to send, so its content is written with one
						// simple PUT whose reply is the finished item.
						if (length == 0) {
							// The empty file is written straight to the /content path, outside the
							// session; its reply fills chunkResponseBodyStream for the hash check
							// below.
							MSGraphRequest emptyRequest = new MSGraphRequest("PUT", "https://graph.microsoft.com/v1.0", (isSharePoint ? "" : "/me") + "/drive/root:" + theFullPath + ":/content", null, refreshToken);
							if (!emptyRequest.Execute(stream, offset, 0, chunkResponseBodyStream, theDTD, theTCD, ref error)) {
								return null;
							}
						}
						// Chunks go strictly in order, each through a new HTTPConnection to
						// uploadURL rather than through MSGraphRequest.
						for (long chunkOffset = 0; chunkOffset < length; chunkOffset += UPLOAD_SESSION_CHUNK_SIZE) {
							long chunkLen = length - chunkOffset;
							if (chunkLen > UPLOAD_SESSION_CHUNK_SIZE) {
								chunkLen = UPLOAD_SESSION_CHUNK_SIZE;
							}
							HTTPConnection conn = new HTTPConnection(uploadURL, "PUT");
							// Inclusive range plus total size: the second chunk of a
							// 1,500,000-byte file sends "bytes 655360-1310719/1500000".
							string contentRangeHeaderValue = "bytes " + chunkOffset + "-" + (chunkOffset + chunkLen - 1) + "/" + length;
							conn.SetRequestHeader("Content-Range", contentRangeHeaderValue);
							// Cleared for each chunk so that after the loop it holds only the last
							// reply, which carries the finished item.
							chunkResponseBodyStream.SetLength(0);
							if (!conn.ExecuteRequest(stream, offset + chunkOffset, chunkLen, chunkResponseBodyStream, theDTD, ref error)) {
								return null;
							}
							int respCode = conn.ResponseCode;
							// Any of 200, 201 or 202 counts as accepted; other codes become an
							// FError through MSGraphErrorResult, which the retry loop then
							// inspects.
							if (respCode != 200 && respCode != 201 && respCode != 202) {
								string action = "PUT " + uploadURL;
								MSGraphErrorResult errorResult = new MSGraphErrorResult(action, conn, chunkResponseBodyStream.ToArray(), conn.GetResponseHeaderForKey("Content-Type"), conn.ResponseCode);
								error = errorResult.Error;
								return null;
							}
						}
						// See https://dev.onedrive.com/items/upload_large_files.htm
						// Expecting item value: http://graph.microsoft.io/en-us/docs/api-reference/v1.0/resources/driveitem
						byte[] chunkResponseBodyData = chunkResponseBodyStream.ToArray();
						string chunkResponseBodyJSONString = System.Text.Encoding.UTF8.GetString(chunkResponseBodyData);
						JToken chunkResponseBody = JToken.Parse(chunkResponseBodyJSONString);
						// Item fields come from local values (the caller's name, the local clock,
						// length), not from the reply.
						Item NEW_ITEM = new Item();
						NEW_ITEM.Name = theName;
						NEW_ITEM.IsDirectory = false;
						NEW_ITEM.UtcFileLastModified = DateTime.UtcNow;
						NEW_ITEM.FileSize = (ulong)length;
						// Hash
						try {
							string sha1 = chunkResponseBody["file"]["hashes"]["sha1Hash"].Value<string>();
							string sentHash = Strings.HexStringWithBytes(SHA1Hash.ComputeHash(stream, offset, length));
							if (!sentHash.Equals(sha1, StringComparison.InvariantCultureIgnoreCase)) {
								error = new FError(GetErrorDomain(), -1, "sha1 of uploaded file does not match");
								return null;
							}
							// The "sha1:" and "quickXorHash:" prefixes are also the ones
							// MSGraphFolderLister sets on listed items.
							NEW_ITEM.Checksum = "sha1:" + sha1;
						} catch (Exception e) {
							try {
								string quickXorHash = chunkResponseBody["file"]["hashes"]["quickXorHash"].Value<string>();
								// The local quickXorHash is Base64-encoded, lowered, and compared
								// with the reply ignoring case.
								string sentHash = Bytes.EncodeBase64(QuickXorHash.ComputeHash(stream, offset, length)).ToLower();
								if (!sentHash.Equals(quickXorHash, StringComparison.InvariantCultureIgnoreCase)) {
									error = new FError(GetErrorDomain(), -1, "quickxorhash of uploaded file does not match");
									return null;
								}
								NEW_ITEM.Checksum = "quickXorHash:" + quickXorHash;
							} catch (Exception e2) {
								 log.Error("failed to get checksum of uploaded item: " + e2.Message);
							}
						}
						return NEW_ITEM;
					}
				}
			}
		}

		/// <summary>
		/// Renames, moves or both in one PATCH: the source is theFromDir plus the item's current
		/// name, and the body gives theNewName and the destination parent path. Error -2 (not
		/// found) counts as success, as in RemoveFileItem.
		/// </summary>
		public bool MoveItem(Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error) {
			Dictionary<string, string> parentReference = new Dictionary<string, string> ();
			// Same root:<path> form as request URLs, e.g. "/me/drive/root:/b" for theToDir "/b".
			parentReference ["path"] = (isSharePoint ? "" : "/me") + "/drive/root:" + theToDir;
			string requestBodyString = JsonConvert.SerializeObject (new Dictionary<string, object> () {
				{ "name", theNewName },
				{ "parentReference", parentReference }
			});
			byte[] requestBodyData = System.Text.Encoding.UTF8.GetBytes(requestBodyString);
			string theURLPath = (isSharePoint ? "" : "/me") + "/drive/root:" + Strings.GetStringByAppendingPathComponent(theFromDir, theItem.Name);
			MSGraphRequest request = new MSGraphRequest("PATCH", "https://graph.microsoft.com/v1.0", theURLPath, null, refreshToken);
			request.SetRequestHeader("Content-Type", "application/json");
			using (MemoryStream requestBodyStream = new MemoryStream(requestBodyData)) {
				using (MemoryStream responseBodyStream = new MemoryStream()) {
					if (!request.Execute(requestBodyStream, 0, requestBodyStream.Length, responseBodyStream, null, theTCD, ref error)) {
						if (!error.IsErrorWithDomainAndCode(GetErrorDomain(), -2)) {
							return false;
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Deletes the item at theFullPath. Error -2, which MSGraphErrorResult gives a 404 with a
		/// JSON body, means it is already gone and counts as success, so a delete can be repeated.
		/// </summary>
		public bool RemoveFileItem(Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error) {
			log.Debug("MSGraph: deleting file " + theFullPath);
			string theURLPath = (isSharePoint ? "" : "/me") + "/drive/root:" + theFullPath;
			MSGraphRequest request = new MSGraphRequest("DELETE", "https://graph.microsoft.com/v1.0", theURLPath, null, refreshToken);
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				if (!request.Execute(null, 0, 0, responseBodyStream, null, theTCD, ref error)) {
					if (!error.IsErrorWithDomainAndCode(GetErrorDomain(), -2)) {
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the drive quota's remaining bytes. When the reply reports zeros that carry no
		/// information, the result is long.MaxValue, so callers do not see a full drive.
		/// </summary>
		public ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
			MSGraphRequest request = new MSGraphRequest("GET", "https://graph.microsoft.com/v1.0", (isSharePoint ? "" : "/me") + "/drive", null, refreshToken); 
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				if (!request.Execute(null, 0L, 0L, responseBodyStream, null, theTCD, ref error)) {
					return null;
				}
				byte[] responseBodyData;
				try {
					responseBodyData = responseBodyStream.ToArray();
					string responseBodyString = System.Text.Encoding.UTF8.GetString(responseBodyData);
					log.Debug("/me/drive response: " + responseBodyString);
					JToken responseBody = JToken.Parse(responseBodyString);
					JToken quota = responseBody["quota"];
					// A missing quota or remaining field throws here and becomes error -1 in the
					// catch below.
					long remaining = (long)quota["remaining"];
					// OneDrive for Business returns 0 for all quota fields, so ignore.
					if (remaining == 0 && responseBody["driveType"] != null && ((string)responseBody["driveType"]).Equals("business")) {
						log.Warn("Microsoft doesn't return quota information for OneDrive business accounts; ignoring");
						// long.MaxValue (9223372036854775807) lets free-space checks pass.
						remaining = 0x7FFFFFFFFFFFFFFF;
					}
					// Some OneDrive personal accounts return 0 for remaining, total, used and deleted, so ignore.
					else if (remaining == 0 && quota["total"] != null && (long)quota["total"] == 0 &&
						quota["used"] != null && (long)quota["used"] == 0 &&
						quota["deleted"] != null && (long)quota["deleted"] == 0) {
						log.Warn("Microsoft not returning valid quota information for OneDrive account; ignoring");
						remaining = 0x7FFFFFFFFFFFFFFF;
					} else {
						log.Info("available bytes in MSGraph account: " + remaining);
					}
					return ((ulong)remaining);
				} catch (Exception e) {
					error = new FError(GetErrorDomain(), -1, e.Message);
					return null;
				}
			}
		}

		/// <summary>
		/// Succeeds without any request and leaves alreadyRestoredOrRestoring as it was.
		/// </summary>
		public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
			// no-op
			return true;
		}

		/// <summary>
		/// Deletion by id is not offered here; callers get error -1.
		/// </summary>
		public bool RemoveItemById(string theItemId, TargetConnectionDelegate theTCD, ref FError error)
		{
			error = new FError(GetErrorDomain(), -1, "RemoveItemById not implemented");
			return false;
		}
	}
}
