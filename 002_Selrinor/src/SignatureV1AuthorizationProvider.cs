/*
 * Builds a version 1 Authorization header of the form "AWS <access key>:<signature>". The string
 * to sign joins the connection's method, Content-MD5, Content-Type and Date headers, its sorted
 * x-amz- headers, its unescaped path and a listed subresource. LocalS3Signer, created from the
 * secret key, signs that string.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Selrinor {
	public class SignatureV1AuthorizationProvider : S3AuthorizationProvider {
		private string accessKey = null;
		private LocalS3Signer signer = null;

		public SignatureV1AuthorizationProvider(string theAccessKey, string theSecretKey) {
			accessKey = theAccessKey;
			signer = new LocalS3Signer(theSecretKey);
		}

		public int GetSignatureVersion() {
			return 1;
		}

		/// <summary>
		/// Reads only headers already set on theConn, so Date and any Content-MD5 or x-amz- headers
		/// must be set before this call. Returns false with error set when signing fails.
		/// </summary>
		public bool SetAuthorizationOnHTTPConnection(HTTPConnection theConn, string theContentSHA256, DateTime theNow, ref FError error) {
			string stringToSign = GetStringToSignForConnection(theConn);
			string authorization = GetAuthorizationForString(stringToSign, ref error);
			if (authorization == null) {
				return false;
			}
			theConn.SetRequestHeader("Authorization", authorization);
			return true;
		}

		#region internal
		/// <summary>
		/// For example, access key K and signature S give "AWS K:S". A trailing newline in the
		/// result is dropped so the header value ends with the signature.
		/// </summary>
		private string GetAuthorizationForString(string stringToSign, ref FError error) {
			string signed = signer.Sign(stringToSign, ref error);
			if (signed == null) {
				return null;
			}
			StringBuilder sb = new StringBuilder();
			sb.Append("AWS ");
			sb.Append(accessKey);
			sb.Append(":");
			sb.Append(signed);
			string ret = sb.ToString();
			if (ret.EndsWith("\n")) {
				ret = ret.Substring(0, ret.Length - 1);
			}
			return ret;
		}

		private string GetStringToSignForConnection(HTTPConnection theConn) {
			StringBuilder sb = new StringBuilder();

			sb.Append(theConn.RequestMethod);
			sb.Append("\n");

			string md5 = theConn.GetRequestHeader("Content-Md5");
			if (md5 != null) {
				sb.Append(md5);
			}
			sb.Append("\n");

			string contentType = theConn.GetRequestHeader("Content-Type");
			if (contentType != null) {
				sb.Append(contentType);
			}
			sb.Append("\n");

			sb.Append(theConn.GetRequestHeader("Date"));
			sb.Append("\n");

			// x-amz- header names are lowercased, written as "name:value\n" and sorted ordinally,
			// so the order the headers were set in does not change the signature.
			List<string> amzHeaders = new List<string>();

			foreach (string hkey in theConn.GetRequestHeaderKeys()) {
				string lkey = hkey.ToLower();
				if (lkey.StartsWith("x-amz-")) {
					amzHeaders.Add(lkey + ":" + theConn.GetRequestHeader(hkey) + "\n");
				}
			}

			amzHeaders.Sort(StringComparer.Ordinal);

			foreach (string s in amzHeaders) {
				sb.Append(s);
			}


			string path = theConn.RequestPathInfo;
			if (path != null) {
				// The path is signed in unescaped form: "/my%20bucket/" is signed as "/my
				// bucket/".
				string unescaped = Uri.UnescapeDataString(path);
				sb.Append(unescaped);
			}

			string queryString = theConn.RequestQueryString;
			if (queryString != null) {
				// The URI's query starts with "?". Only these subresources are signed. Any other
				// query string is left out of the string to sign.
				queryString = queryString.TrimStart('?');
				if (queryString.Equals("acl") || queryString.Equals("logging") || queryString.Equals("torrent") || queryString.Equals("location") || queryString.Equals("lifecycle") || queryString.Equals("restore") || queryString.Equals("delete")) {
					sb.Append("?");
					sb.Append(queryString);
				}
			}

			return sb.ToString();
		}
		#endregion
	}
}
