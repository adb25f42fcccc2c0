/*
 * Computes AWS Signature Version 4 Authorization headers for S3. A canonical request is built from
 * the method, path, sorted query, every request header and the payload hash, then hashed into a
 * string to sign scoped by date and region. That string is signed with HMAC-SHA256 using a key
 * derived from the secret, date, region and "s3". theNow must match the x-amz-date header, since
 * the scope date and the string to sign both come from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Globalization;

namespace Selrinor {
	public class SignatureV4AuthorizationProvider : S3AuthorizationProvider {
		private string accessKey = null;
		private string secretKey = null;
		private string regionName = null;

		public SignatureV4AuthorizationProvider(string theAccessKey, string theSecretKey, string theRegionName) {
			accessKey = theAccessKey;
			secretKey = theSecretKey;
			regionName = theRegionName;
		}

		public int GetSignatureVersion() {
			return 4;
		}

		/// <summary>
		/// GetCanonicalRequest fills signedHeaders, and the same value goes into the header, so the
		/// list that is sent always matches the headers that were signed.
		/// </summary>
		public bool SetAuthorizationOnHTTPConnection(HTTPConnection theConn, string theContentSHA256, DateTime theNow, ref FError error) {
			string signedHeaders = null;
			string stringToSign = GetStringToSign(theConn, theContentSHA256, theNow, ref signedHeaders);
			if (stringToSign == null) {
				return false;
			}

			string dateString = theNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
			byte[] signingKey = MakeSigningKey(dateString);
			byte[] signatureBytes = null;
			using (HMACSHA256 hmac = new HMACSHA256(signingKey)) {
				signatureBytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(stringToSign));
			}
			string signature = Strings.HexStringWithBytes(signatureBytes);

			// Gives, for example, "AWS4-HMAC-SHA256 Credential=<access
			// key>/<yyyyMMdd>/<region>/s3/aws4_request,SignedHeaders=host;x-amz-date,Signature=<hex>".
			string authString = "AWS4-HMAC-SHA256 Credential=" + accessKey + "/" + dateString + "/" + regionName + "/s3/aws4_request,SignedHeaders=" + signedHeaders + ",Signature=" + signature;
			theConn.SetRequestHeader("Authorization", authString);
			return true;
		}

		#region internal
		/// <summary>
		/// Each step keys an HMAC-SHA256 with the previous result. The secret prefixed with "AWS4"
		/// signs the date, that result signs the region, then "s3", then "aws4_request". The key
		/// therefore changes with the date string and the region.
		/// </summary>
		private byte[] MakeSigningKey(string theDateString) {
			string s = "AWS4" + secretKey;
			byte[] kDate = null;
			using (HMACSHA256 h = new HMACSHA256(Encoding.UTF8.GetBytes(s))) {
				kDate = h.ComputeHash(Encoding.UTF8.GetBytes(theDateString));
			}
			byte[] kRegion = null;
			using (HMACSHA256 h = new HMACSHA256(kDate)) {
				kRegion = h.ComputeHash(Encoding.UTF8.GetBytes(regionName));
			}
			byte[] kService = null;
			using (HMACSHA256 h = new HMACSHA256(kRegion)) {
				kService = h.ComputeHash(Encoding.UTF8.GetBytes("s3"));
			}
			byte[] kSigning = null;
			using (HMACSHA256 h = new HMACSHA256(kService)) {
				kSigning = h.ComputeHash(Encoding.UTF8.GetBytes("aws4_request"));
			}
			return kSigning;
		}

		private string GetStringToSign(HTTPConnection theConn, string theContentSHA256, DateTime theNow, ref string theSignedHeaders) {
			string canonicalRequest = GetCanonicalRequest(theConn, theContentSHA256, ref theSignedHeaders);

			StringBuilder sb = new StringBuilder();
			// This is the credential scope; the same date, region and service appear in the
			// Credential part of the Authorization header.
			sb.Append(theNow.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
			sb.Append("/");
			sb.Append(regionName);
			sb.Append("/s3/aws4_request");
			string s = sb.ToString();

			sb.Clear();
			sb.Append("AWS4-HMAC-SHA256\n");
			sb.Append(ISO8601Date.BasicDateTimeStringFromDate(theNow));
			sb.Append("\n");
			sb.Append(s);
			sb.Append("\n");
			sb.Append(SHA256Hash.HashData(Encoding.UTF8.GetBytes(canonicalRequest)));
			return sb.ToString();
		}

		private string GetCanonicalRequest(HTTPConnection theConn, string theContentSHA256, ref string theSignedHeaders) {
			StringBuilder sb = new StringBuilder();
			sb.Append(theConn.Method);
			sb.Append("\n");
			sb.Append(theConn.URI.AbsolutePath);
			sb.Append("\n");
			string query = string.Empty;
			string queryPart = theConn.URI.Query;
			// For example, "?location" becomes "location=" and "b=2&a=1" becomes "a=1&b=2", with a
			// missing value written as empty after "=". An empty query leaves this line of the
			// canonical request blank.
			if (queryPart != null && queryPart.Length > 0) {
				if (queryPart.StartsWith("?")) {
					queryPart = queryPart.Substring(1);
				}
				// sort query string values by their key:
				Dictionary<string, string> sortable = queryPart.Split('&').Select(p => p.Split('=')).ToDictionary(nameval => nameval[0], nameval => nameval.Length > 1 ? nameval[1] : "");
				StringBuilder sortedQueryBuilder = new StringBuilder();
				List<string> sortedKeys = new List<string>(sortable.Keys);
				sortedKeys.Sort(StringComparer.Ordinal);
				foreach (string key in sortedKeys) {
					if (sortedQueryBuilder.Length > 0) {
						sortedQueryBuilder.Append("&");
					}
					sortedQueryBuilder.AppendFormat("{0}={1}", key, sortable[key]);
				}
				query = sortedQueryBuilder.ToString();
			}
			sb.Append(query);
			sb.Append("\n");

			// Every request header is signed: names are lowercased, values trimmed, one
			// "name:value" line each in ordinal order, followed by a blank line.
			Dictionary<string, string> headers = new Dictionary<string, string>();
			foreach (string key in theConn.GetRequestHeaderKeys()) {
				headers.Add(key.ToLower(), theConn.GetRequestHeader(key));
			}
			List<string> allHeaders = new List<string>(headers.Keys);
			allHeaders.Sort(StringComparer.Ordinal);
			foreach (string key in allHeaders) {
				sb.Append(key.ToLower());
				sb.Append(":");
				sb.Append(headers[key].Trim());
				sb.Append("\n");
			}
			sb.Append("\n");

			StringBuilder shb = new StringBuilder();
			// first stays false until the first name is written, so ";" goes only between names,
			// giving for example "host;x-amz-date".
			bool first = false;
			foreach (string s in allHeaders) {
				if (!first) {
					first = true;
				} else {
					shb.Append(";");
				}
				shb.Append(s);
			}
			string signedHeaders = shb.ToString();
			theSignedHeaders = signedHeaders;
			sb.Append(signedHeaders);
			sb.Append("\n");
			// The payload hash is used as given. It has to equal the x-amz-content-sha256 header
			// value, which is itself one of the signed headers.
			sb.Append(theContentSHA256);
			return sb.ToString();
		}
		#endregion

	}
}
