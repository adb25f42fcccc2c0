/*
 * Maps file-system paths of the form /<project>/<bucket>/<object path> onto Google Cloud Storage
 * JSON API calls, each sent through a GCSRequest that handles tokens and retries. SplitPath breaks
 * a path into these three parts for every object operation and for GCSLister. Listing is layered:
 * the root shows only the configured project, the project level lists buckets, and anything deeper
 * is handed to GCSLister. Reads, multipart uploads and deletes address single objects by name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using System.Reflection;
using System.Web;

namespace Selrinor
{
	public class GoogleCloudStorage
	{
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);
		private string emailAddress;
		private string projectNumber;
		private string refreshToken;
		
		/// <summary>
		/// Splits on the first two slashes after the leading one. /123/bkt/a/b gives project 123,
		/// bucket bkt and object path /a/b; /123/bkt gives object path /; /123/ gives an empty
		/// bucket name; /123 fails. The object path always starts with '/', which callers strip
		/// with Substring(1).
		/// </summary>
		public static bool SplitPath(string thePath, ref string theProjectNumber, ref string theBucketName, ref string theObjectPath, ref FError error) {
			if (!thePath.StartsWith("/")) {
				error = new FError(GetErrorDomain(), -1, "path must start with /");
				return false;
			}
			string restOfPath = thePath.Substring(1);
			int slashIndex = restOfPath.IndexOf('/');
			if (slashIndex < 0) {
				error = new FError(GetErrorDomain(), -1, "path must contain project number plus bucket name plus object path");
				return false;
			}
			theProjectNumber = restOfPath.Substring(0, slashIndex);
			// This check can never fail, because slashIndex is an index inside restOfPath.
			if (restOfPath.Length < slashIndex+1) {
				error = new FError(GetErrorDomain(), -1, "path must contain project number plus bucket name plus object path");
				return false;
			}
			restOfPath = restOfPath.Substring(slashIndex+1);
			slashIndex = restOfPath.IndexOf('/');
			if (slashIndex < 0) {
				theBucketName = restOfPath;
				theObjectPath = "/";
			} else {
				theBucketName = restOfPath.Substring(0, slashIndex);
				theObjectPath = restOfPath.Substring(slashIndex);
			}
			return true;
		}
		
		public static string GetErrorDomain() {
			return GoogleCloudStorageConstants.ErrorDomain;
		}
		
		public GoogleCloudStorage(string theEmailAddress, string theProjectNumber, string theRefreshToken) {
			emailAddress = theEmailAddress;
			projectNumber = theProjectNumber;
			refreshToken = theRefreshToken;
		}
	
		/// <summary>
		/// Lists the project's buckets; a reply without an items field yields an empty list, while
		/// null means the request failed.
		/// </summary>
		public List<GCSBucket> GetBuckets(TargetConnectionDelegate theTCD, ref FError error) {
			GCSRequest gcs = new GCSRequest(emailAddress, "GET", "/storage/v1/b", "project=" + projectNumber, refreshToken);
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				if (!gcs.Execute(null, 0, 0, responseBodyStream, null, theTCD, ref error)) {
					return null;
				}
				JToken tree = JToken.Parse(Encoding.UTF8.GetString(responseBodyStream.ToArray()));
				
				List<GCSBucket> ret = new List<GCSBucket>();
				if (tree["items"] != null) {
					foreach (JObject item in tree["items"]) {
						ret.Add(new GCSBucket(item));
					}
				}
				return ret;
			}
		}
		
		public bool CreateBucket(string theBucketName, string theStorageClass, string theLocation, TargetConnectionDelegate theTCD, ref FError error) {
			// The request body is a JSON object with name, storageClass and location; null
			// arguments are serialized as JSON null.
			string bucketData = JsonConvert.SerializeObject(new Dictionary<string,string>(){ { "name", theBucketName}, { "storageClass", theStorageClass }, { "location", theLocation } });
			byte[] bucketDataBytes = Encoding.UTF8.GetBytes(bucketData);
			GCSRequest gcs = new GCSRequest(emailAddress, "POST", "/storage/v1/b", "project=" + Uri.EscapeDataString(projectNumber), refreshToken);
			gcs.SetRequestHeader("Content-Type", "application/json");
			using (MemoryStream requestBodyStream = new MemoryStream(bucketDataBytes)) {
				using (MemoryStream responseBodyStream = new MemoryStream()) {
					// The response is read into the stream and discarded; only success matters.
					if (!gcs.Execute(requestBodyStream, 0, requestBodyStream.Length, responseBodyStream, null, theTCD, ref error)) {
						return false;
					}
				}
			}
			return true;
		}
		
		public Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error) {
			duplicatesWereMerged = false;
			// Root level: the only entry is this instance's project number, and no request is
			// made.
			if (theDirectoryPath.Equals("/")) {
				// special case: root directory is GCS account ID i.e. project number
				Dictionary<string, Item> dict = new Dictionary<string,Item>();
				Item item = new Item();
				item.Name = projectNumber;
				item.IsDirectory = true;
				dict.Add(projectNumber, item);
				return dict;
			}
			// Project level: each bucket becomes a directory; Add throws if two buckets share a
			// name.
			if (theDirectoryPath.Equals("/" + projectNumber)) {
				// project number is the only thing allowed at the root level.
				List<GCSBucket> buckets = GetBuckets(theTCD, ref error);
				if (buckets == null) {
					return null;
				}
				Dictionary<string, Item> dict = new Dictionary<string, Item>();
				foreach (GCSBucket bucket in buckets) {
					Item item = new Item();
					item.Name = bucket.Name;
					item.IsDirectory = true;
					dict.Add(item.Name, item);
				}
				return dict;
			}
			
			// The trailing slash makes the lister's prefix select a folder's contents, e.g.
			// /123/bkt/docs lists names under docs/ rather than every name starting with docs.
			GCSLister lister = new GCSLister(emailAddress, refreshToken, Strings.GetStringByAppendingTrailingSlash(theDirectoryPath));
			return lister.GetItemsByName(theTCD, ref error);
		}
		
		public bool GetContentsOfRangeOfFileAtPath(long offset, long length, string theFullPath, System.IO.MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			string projectNumberForPath = null;
			string bucketName = null;
			string objectPath = null;
			if (!SplitPath(theFullPath, ref projectNumberForPath, ref bucketName, ref objectPath, ref error)) {
				return false;
			}
			
			// The object name is encoded as a single path segment with '/' as %2F, so a/b becomes
			// a%2Fb; LeaveDotsAndSlashesEscaped in GCSRequest keeps it that way.
			string encodedBucketName = Uri.EscapeDataString(bucketName);
			string encodedObjectPath = Uri.EscapeDataString(objectPath.Substring(1));
			encodedObjectPath = encodedObjectPath.Replace("/", "%2F");
			
			string path = "/storage/v1/b/" + encodedBucketName + "/o/" + encodedObjectPath;
			
			// alt=media asks for the object's bytes rather than its JSON metadata.
			GCSRequest gcs = new GCSRequest(emailAddress, "GET", path, "alt=media", refreshToken);
			// Zero or negative length requests the whole object. Otherwise the inclusive range is
			// offset to offset+length-1, e.g. offset 100 and length 50 give bytes 100 to 149.
			if (length > 0) {
				gcs.AddRange(offset, offset + length - 1);
			}
			if (!gcs.Execute(null, 0, 0, theOutBuffer, theDTD, theTCD, ref error)) {
				// Replaces the generic not-found message with the full file-system path, keeping
				// code -2.
				if (error.IsErrorWithDomainAndCode(GoogleCloudStorage.GetErrorDomain(), -2)) {
					error = new FError(GoogleCloudStorage.GetErrorDomain(), -2, theFullPath + " not found");
				}
				return false;
			}
			return true;
		}
		
		public Item CreateOrOverwriteFileAtPath(MemoryStream stream, long offset, long length, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			string projectNumberForPath = null;
			string bucketName = null;
			string objectPath = null;
			if (!SplitPath(theFullPath, ref projectNumberForPath, ref bucketName, ref objectPath, ref error)) {
				return null;
			}
			
			string encodedBucketName = Uri.EscapeDataString(bucketName);
			
			// Uploads go to the upload endpoint as a multipart request. The object name travels in
			// the JSON metadata part rather than the URL, so it is not percent-encoded here.
			string path = "/upload/storage/v1/b/" + encodedBucketName + "/o";
			
			GCSRequest gcs = new GCSRequest(emailAddress, "POST", path, "uploadType=multipart", refreshToken);
			Dictionary<string,string> objectInfoDict = new Dictionary<string,string>();
			string objectInfoName = objectPath.Substring(1);
			objectInfoDict.Add("name", objectInfoName);
			string objectInfo = JsonConvert.SerializeObject(objectInfoDict);
			
			
			// A random UUID serves as the multipart boundary, so it is unlikely to occur inside
			// the file bytes.
			string theBoundary = Strings.StringWithRandomUUID();
			gcs.SetRequestHeader("Content-Type", "multipart/related; boundary=\"" + theBoundary + "\"");
			
			// Body layout: boundary line, JSON metadata part, boundary line, raw bytes, then the
			// closing boundary ending in --; every line ends with \n.
			using (MemoryStream requestBodyStream = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
				StringBuilder builder = new StringBuilder();
				
				//  objectInfo part
				builder.Append("--" + theBoundary + "\n");
				builder.Append("Content-Type: application/json; charset=UTF-8\n");
				builder.Append("\n");
				builder.Append(objectInfo);
				builder.Append("\n");
				byte[] buf = Encoding.UTF8.GetBytes(builder.ToString());
				requestBodyStream.Write(buf, 0, buf.Length);
				
				// media part - binary data
				StringBuilder builder1 = new StringBuilder();
				builder1.Append("--" + theBoundary + "\n");
				builder1.Append("Content-Type: binary/octet-stream\n");
				builder1.Append("\n");
				byte[] buf1 = Encoding.UTF8.GetBytes(builder1.ToString());
				requestBodyStream.Write(buf1, 0, buf1.Length);
				
				// Copies length bytes starting at offset in the source stream; if this fails, the
				// request is never sent.
				if (!Streams.CopyFromStreamToStream(stream, offset, length, requestBodyStream, ref error)) {
					return null;
				}
				
				// last part
				StringBuilder builder2 = new StringBuilder();
				builder2.Append("\n");
				builder2.Append("--" + theBoundary + "--\n");
				byte[] buf2 = Encoding.UTF8.GetBytes(builder2.ToString());
				requestBodyStream.Write(buf2, 0, buf2.Length);
				
				using (MemoryStream responseBodyStream = new MemoryStream()) {
					if (!gcs.Execute(requestBodyStream, 0, requestBodyStream.Length, responseBodyStream, theDTD, theTCD, ref error)) {
						return null;
					}
					JToken tree = JToken.Parse(Encoding.UTF8.GetString(responseBodyStream.ToArray()));
					Item item = new Item();
					// The name comes from the service reply, but the size is the requested length
					// and the modification time is the local clock, not the object's updated
					// field.
					item.Name = Strings.GetLastPathComponent(tree["name"].Value<string>());
					item.IsDirectory = false;
					item.UtcFileLastModified = DateTime.UtcNow;
					item.FileSize = (ulong)length;
					
					try {
						string hex = Strings.HexStringWithBytes(Convert.FromBase64String(tree.Value<string>("md5Hash")));
						// Hashes the same range of the source stream and compares the hex strings;
						// a mismatch returns null with error code -1.
						if (! Strings.HexStringWithBytes(MD5Hash.ComputeHash(stream, offset, length)).Equals(hex)) {
							error = new FError(GetErrorDomain(), -1, "md5 of uploaded file does not match");
							return null;
						}
						item.Checksum = "md5:" + hex;
					} catch (Exception ex) {
						log.Error("failed to parse Google item's md5Hash: " + ex.Message);
					}
					return item;
				}
			}
		}
		
		public bool RemoveFileAtPath(string theFullPath, TargetConnectionDelegate theTCD, ref FError error) {
			string projectNumberForPath = null;
			string bucketName = null;
			string objectPath = null;
			if (!SplitPath(theFullPath, ref projectNumberForPath, ref bucketName, ref objectPath, ref error)) {
				return false;
			}
			
			string encodedBucketName = Uri.EscapeDataString(bucketName);
			// Same single-segment encoding as for reads.
			string encodedObjectPath = Uri.EscapeDataString(objectPath.Substring(1));
			encodedObjectPath = encodedObjectPath.Replace("/", "%2F");
			string path = "/storage/v1/b/" + encodedBucketName + "/o/" + encodedObjectPath;
			
			// No query string is sent; a 404 surfaces as error -2 without retries, and the
			// response body is discarded.
			GCSRequest gcs = new GCSRequest(emailAddress, "DELETE", path, null, refreshToken);
			using (MemoryStream responseBodyStream = new MemoryStream()) {
				return gcs.Execute(null, 0, 0, responseBodyStream, null, theTCD, ref error);
			}
		}
	}
}
