/*
 * Sends S3 bucket and object requests to one endpoint and signs them with one authorization
 * provider; both are fixed when the service is constructed. Most operations build an S3Request
 * from the endpoint, a path, an optional subresource and the provider. They execute it into a
 * MemoryStream and report failure by returning null or false with the ref FError set.
 * GetLocationOfS3Bucket instead builds and signs an HTTPConnection itself. Directory listings go
 * to S3Lister or S3ObjectsLister depending on the path shape, and the root "/" is answered from
 * the bucket list.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Selrinor {
	public class S3Service {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private S3AuthorizationProvider sap;
		private Uri endpoint;

		public static string GetErrorDomain() {
			return S3ServiceConstants.ErrorDomain;
		}

		public S3Service(S3AuthorizationProvider theSAP, Uri theEndpoint) {
			sap = theSAP;
			endpoint = theEndpoint;
		}

		/// <summary>
		/// Returns the LocationConstraint text of the bucket, or null with error set. The request
		/// is built by hand in a fixed order: date and hash headers, then the Authorization header,
		/// then execution, because the signature covers headers that are already set.
		/// </summary>
		public string GetLocationOfS3Bucket(string theS3BucketName, TargetConnectionDelegate theTCD, ref FError error) {
			Uri uri = new Uri("https://" + endpoint.Host + "/" + theS3BucketName + "/?location");
			HTTPConnection conn = new HTTPConnection(uri, "GET");
			conn.SetRequestHostHeader();
			DateTime now = DateTime.UtcNow;
			// This is the hash of an empty body. Version 4 both signs it and sends it as
			// x-amz-content-sha256, so both uses must get this same value.
			string dataSHA256 = SHA256Hash.HashData(Encoding.UTF8.GetBytes(""));
			// For version 4 the x-amz-date value and the signer's theNow come from the same now,
			// so the signed time matches the sent header. Other versions send a Date header
			// instead, which the version 1 string to sign includes.
			if(sap.GetSignatureVersion() == 4) {
				conn.SetRequestHeader("x-amz-date", ISO8601Date.BasicDateTimeStringFromDate(now));
				conn.SetRequestHeader("x-amz-content-sha256", dataSHA256);
			} else {
				conn.SetRequestDateUtc(now);
			}
			if(!sap.SetAuthorizationOnHTTPConnection(conn, dataSHA256, now, ref error)) {
				return null;
			}
			log.Debug("GET " + uri);
			using(MemoryStream outData = new MemoryStream()) {
				if(!conn.ExecuteRequest(null, 0, 0, outData, null, ref error)) {
					return null;
				}

				// Transport failures have already returned above, so only the HTTP status decides
				// here. 404 becomes error code -2, 200 is parsed, and any other status becomes an
				// FError that S3ErrorResult builds from the response body.
				switch(conn.ResponseCode) {
					case 404:
						error = new FError(GetErrorDomain(), -2, "bucket " + theS3BucketName + " not found");
						return null;
					case 200:
						byte[] xmlBytes = outData.ToArray();
						string locationXML = Encoding.UTF8.GetString(xmlBytes);
						XmlDocument doc = new XmlDocument();
						doc.XmlResolver = null;
						doc.LoadXml(locationXML);
						XmlNamespaceManager nsmgr = new XmlNamespaceManager(doc.NameTable);
						nsmgr.AddNamespace("a", "http://s3.amazonaws.com/doc/2006-03-01/");
						// The prefix is needed because the element is in the S3 document
						// namespace, and "//" finds it at any depth. An element that is present
						// but empty yields an empty string, not null.
						XmlNodeList nl = doc.DocumentElement.SelectNodes("//a:LocationConstraint", nsmgr);
						if(nl.Count == 0) {
							error = new FError(GetErrorDomain(), -1, "missing LocationConstraint in response data");
							return null;
						}
						return nl[0].InnerText;
					default: {
							byte[] errorBytes = outData.ToArray();
							S3ErrorResult s3Error = new S3ErrorResult("GET " + uri, errorBytes, conn.ResponseCode);
							error = s3Error.Error;
							log.Debug("GET " + conn.ToString() + " error: " + error);
							return null;
						}
				}
			}
		}

		/// <summary>
		/// Lists the bucket names visible to the credentials with a GET on "/", in document order.
		/// Returns an empty list when no Bucket entries are found, or null with error set when the
		/// request fails.
		/// </summary>
		public List<string> GetBucketNames(TargetConnectionDelegate theTCD, ref FError error) {
			S3Request req = new S3Request().Init("GET", endpoint, "/", null, sap, ref error);
			if (req == null) {
				return null;
			}

			using (MemoryStream resultStream = new MemoryStream()) {
				if (!req.Execute(null, 0, 0, resultStream, null, theTCD, ref error)) {
					return null;
				}

				string resultString = Encoding.UTF8.GetString(resultStream.ToArray());

				XmlDocument doc = new XmlDocument();
				doc.XmlResolver = null;
				doc.LoadXml(resultString);

				List<string> bucketNames = new List<string>();

				foreach (XmlNode childNode in doc.DocumentElement.ChildNodes) {
					if (childNode.Name.Equals("Buckets")) {
						foreach (XmlNode bucketNode in childNode.ChildNodes) {
							if (bucketNode.Name.Equals("Bucket")) {
								foreach (XmlNode bucketChildNode in bucketNode.ChildNodes) {
									if (bucketChildNode.Name.Equals("Name")) {
										bucketNames.Add(bucketChildNode.InnerText);
									}
								}
							}
						}
					}
				}

				return bucketNames;
			}
		}

		/// <summary>
		/// Gives a three-state answer: null when the bucket list could not be fetched (error is
		/// set), otherwise whether the exact, case-sensitive name is in the list.
		/// </summary>
		public bool? S3BucketExists(string theS3BucketName, TargetConnectionDelegate theTCD, ref FError error) {
			List<string> bucketNames = GetBucketNames(theTCD, ref error);
			if (bucketNames == null) {
				return null;
			}
			return bucketNames.Contains(theS3BucketName);
		}

		/// <summary>
		/// A PUT on "/name/" creates the bucket. A null location constraint sends an empty body;
		/// otherwise the constraint text is placed inside the configuration XML as given.
		/// </summary>
		public bool CreateS3Bucket(string theS3BucketName, string theLocationConstraint, TargetConnectionDelegate theTCD, ref FError error) {
			S3Request req = new S3Request().Init("PUT", endpoint, "/" + theS3BucketName + "/", null, sap, ref error);
			if (req == null) {
				return false;
			}
			byte[] xmlBytes = null;
			if (theLocationConstraint != null) {
				string requestXML = "<CreateBucketConfiguration xmlns=\"http://s3.amazonaws.com/doc/2006-03-01/\"><LocationConstraint>" + theLocationConstraint + "</LocationConstraint></CreateBucketConfiguration>";
				xmlBytes = Encoding.UTF8.GetBytes(requestXML);
			} else {
				xmlBytes = new byte[0];
			}

			using (MemoryStream inStream = new MemoryStream(xmlBytes))
			using (MemoryStream outData = new MemoryStream()) {
				return req.Execute(inStream, 0, inStream.Length, outData, null, theTCD, ref error);
			}
		}

		/// <summary>
		/// Fetches the lifecycle subresource of the bucket. Returns null when the request fails;
		/// otherwise returns whatever LifecycleConfiguration.NewLifecycleConfiguration makes of the
		/// raw response bytes.
		/// </summary>
		public LifecycleConfiguration GetLifecycleConfiguration(string theS3BucketName, TargetConnectionDelegate theTCD, ref FError error) {
			string path = "/" + theS3BucketName + "/";
			S3Request req = new S3Request().Init("GET", endpoint, path, "lifecycle", sap, ref error);
			if (req == null) {
				return null;
			}
			using (MemoryStream resultStream = new MemoryStream()) {
				if (!req.Execute(null, 0, 0, resultStream, null, theTCD, ref error)) {
					return null;
				}

				return LifecycleConfiguration.NewLifecycleConfiguration(resultStream.ToArray(), ref error);
			}
		}

		public bool PutLifecycleConfiguration(LifecycleConfiguration theLC, string theS3BucketName, TargetConnectionDelegate theTCD, ref FError error) {
			string path = "/" + theS3BucketName + "/";
			S3Request req = new S3Request().Init("PUT", endpoint, path, "lifecycle", sap, ref error);
			if (req == null) {
				return false;
			}

			byte[] lcData = Encoding.UTF8.GetBytes(theLC.ToXML());
			string md5b64 = MD5Hash.HashDataBase64Encode(lcData);

			using (MemoryStream inStream = new MemoryStream(lcData))
			using (MemoryStream outStream = new MemoryStream()) {
				req.SetRequestHeader("Content-MD5", md5b64);
				if (!req.Execute(inStream, 0, inStream.Length, outStream, null, theTCD, ref error)) {
					return false;
				}
			}

			return true;
		}

		public bool RemoveLifecycleConfiguration(string theS3BucketName, TargetConnectionDelegate theTCD, ref FError error) {
			string path = "/" + theS3BucketName + "/";
			S3Request req = new S3Request().Init("DELETE", endpoint, path, "lifecycle", sap, ref error);
			if (req == null) {
				return false;
			}

			using (MemoryStream outStream = new MemoryStream()) {
				if (!req.Execute(null, 0, 0, outStream, null, theTCD, ref error)) {
					return false;
				}
			}

			return true;
		}

		/// <summary>
		/// Maps entry names to items for one directory. "/" lists the buckets as directory items,
		/// and any other path is given a trailing "/" and handed to a lister. duplicatesWereMerged
		/// is reset to false and is not set anywhere else in this method.
		/// </summary>
		public Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error) {
			duplicatesWereMerged = false;

			if (theDirectoryPath.Equals("/")) {
				List<string> bucketNames = GetBucketNames(theTCD, ref error);
				if (bucketNames == null) {
					return null;
				}

				Dictionary<string, Item> ret = new Dictionary<string, Item>();
				foreach (string bucketName in bucketNames) {
					Item item = new Item();
					item.Name = bucketName;
					item.IsDirectory = true;
					ret.Add(bucketName, item);
				}
				return ret;
			}

			// For example, "/photos/album" becomes "/photos/album/", so the pattern below and both
			// listers always see a trailing slash.
			if (!theDirectoryPath.EndsWith("/")) {
				theDirectoryPath = theDirectoryPath + "/";
			}

			Dictionary<string, Item> items = null;
			// A path of the form "/<bucket>/<five dash-separated groups of 8, 4, 4, 4 and 12
			// non-space characters>/objects/" goes to S3ObjectsLister. Every other path goes to
			// S3Lister, with "/" as its last argument.
			if (Regex.Match(theDirectoryPath, "^/([^/]+)/(\\S{8}-\\S{4}-\\S{4}-\\S{4}-\\S{12})/objects/$").Success) {
				S3ObjectsLister objectsLister = new S3ObjectsLister(sap, endpoint, theDirectoryPath);
				items = objectsLister.GetItemsByName(theTCD, ref error);
			} else {
				S3Lister lister = new S3Lister(sap, endpoint, theDirectoryPath, "/");
				items = lister.GetItemsByName(theTCD, ref error);
			}

			return items;
		}

		/// <summary>
		/// Reads part or all of an object into theOutBuffer. HTTP byte ranges are inclusive, so
		/// offset 100 with length 50 requests bytes 100 to 149. A length of 0 or less adds no
		/// range, so the whole object is fetched.
		/// </summary>
		public bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			S3Request req = new S3Request().Init("GET", endpoint, theFullPath, null, sap, ref error);
			if (req == null) {
				return false;
			}

			if (length > 0) {
				req.AddRange(offset, offset + (length - 1));
			}

			if (!req.Execute(null, 0, 0, theOutBuffer, theDTD, theTCD, ref error)) {
				return false;
			}

			return true;
		}

		/// <summary>
		/// Uploads length bytes of the stream, starting at offset, to a path that must begin with
		/// "/". The returned Item is built locally, not read from the server: size is length, the
		/// time is the local UTC clock after upload, and the checksum is "md5:" plus the MD5 that
		/// was sent.
		/// </summary>
		public Item CreateFile(MemoryStream stream, long offset, long length, string theFullPath, bool theUseS3IA, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			if (!theFullPath.StartsWith("/")) {
				error = new FError(GetErrorDomain(), -1, "path must start with '/'");
				return null;
			}

			S3Request req = new S3Request().Init("PUT", endpoint, theFullPath, null, sap, ref error);
			if (req == null) {
				return null;
			}

			if (theUseS3IA) {
				req.SetRequestHeader("x-amz-storage-class", "STANDARD_IA");
			}

			// The MD5 covers the same offset and length range that Execute uploads, so the
			// Content-MD5 header matches the body actually sent.
			string md5b64 = MD5Hash.HashDataBase64Encode(stream, offset, length);
			req.SetRequestHeader("Content-MD5", md5b64);

			using (MemoryStream outStream = new MemoryStream()) {
				if (!req.Execute(stream, offset, length, outStream, theDTD, theTCD, ref error)) {
					return null;
				}
				Item item = new Item();
				item.Name = Strings.GetLastPathComponent(theFullPath);
				item.IsDirectory = false;
				item.FileSize = (ulong)length;
				item.UtcFileLastModified = DateTime.UtcNow;
				item.Checksum = "md5:" + md5b64;
				return item;
			}
		}

		/// <summary>
		/// Deletes one object. The path must start with "/" and contain a bucket segment followed
		/// by "/": "/b/key" passes, but "/b" fails the second check.
		/// </summary>
		public bool RemoveFile(string theFullPath, TargetConnectionDelegate theTCD, ref FError error) {
			if (!theFullPath.StartsWith("/")) {
				error = new FError(GetErrorDomain(), -1, "path must start with '/'");
				return false;
			}

			Regex bucketRegex = new Regex("^/[^/]+/");
			if (!bucketRegex.Match(theFullPath).Success) {
				error = new FError(GetErrorDomain(), -1, "path must be of the format </<bucket name>/path");
				return false;
			}

			log.Debug("deleting " + theFullPath);
			S3Request req = new S3Request().Init("DELETE", endpoint, theFullPath, null, sap, ref error);
			if (req == null) {
				return false;
			}

			using (MemoryStream outStream = new MemoryStream()) {
				return req.Execute(null, 0, 0, outStream, null, theTCD, ref error);
			}
		}

		/// <summary>
		/// Requests a restore of theDays days at the given tier; tiers not named in the switch
		/// become "Standard". Returns true when a restore was requested or one is already done or
		/// running, with alreadyRestoredOrRestoring telling these apart. Otherwise returns false
		/// with error set.
		/// </summary>
		public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
			alreadyRestoredOrRestoring = false;

			S3Request req = new S3Request().Init("POST", endpoint, thePath, "restore", sap, ref error);
			if (req == null) {
				return false;
			}
			string tierString = "Standard";
			switch (theTier) {
				case GlacierRetrievalTier.Bulk:
					tierString = "Bulk";
					break;
				case GlacierRetrievalTier.Standard:
					tierString = "Standard";
					break;
				case GlacierRetrievalTier.Expedited:
					tierString = "Expedited";
					break;
			}
			string requestXML = "<RestoreRequest><Days>" + theDays + "</Days><GlacierJobParameters><Tier>" + tierString + "</Tier></GlacierJobParameters></RestoreRequest>";
			byte[] xmlBytes = Encoding.UTF8.GetBytes(requestXML);
			string md5b64 = MD5Hash.HashDataBase64Encode(xmlBytes);
			req.SetRequestHeader("Content-MD5", md5b64);
			req.SetRequestHeader("Content-Type", "application/xml");

			log.Debug("restore tier=" + tierString + " path=" + thePath);

			using (MemoryStream inStream = new MemoryStream(xmlBytes))
			using (MemoryStream outStream = new MemoryStream()) {
				if (!req.Execute(inStream, 0, inStream.Length, outStream, null, theTCD, ref error)) {
					// Two failed executions still count as success. The first is error code -51002
					// with HTTP status 409, logged as a restore already in progress. The second is
					// -51002 with status 403 and InvalidObjectState, logged as an object not yet
					// moved to Glacier.
					if (error.Code == -51002 && error.UserInfo.GetInt("HTTPStatusCode") == 409) {
						alreadyRestoredOrRestoring = true;
						log.Info("restore already in process: " + thePath);
						return true;
					} else if (error.Code == -51002 && error.UserInfo.GetInt("HTTPStatusCode") == 403 && error.UserInfo.GetString("AmazonCode").Equals("InvalidObjectState")) {
						alreadyRestoredOrRestoring = true;
						log.Debug("not shifted to Glacier yet: " + thePath);
						return true;
					} else {
						return false;
					}
				}

				// After success, status 200 is logged as an object that was already restored. Any
				// other success status is logged as a newly requested restore and leaves the flag
				// false.
				if (req.HTTPResponseCode == 200) {
					alreadyRestoredOrRestoring = true;
					log.Info("was already restored: " + thePath);
				} else {
					log.Info("requested restore of: " + thePath);
				}
				return true;
			}
		}


		#region IDisposable interface
		#pragma warning disable 1591
		/// <summary>
		/// Dispose(bool) has an empty body here, so this call only suppresses finalization unless a
		/// subclass overrides Dispose(bool).
		/// </summary>
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		#pragma warning restore 1591

		protected virtual void Dispose(bool disposing) {
		}

		#endregion
	}
}
