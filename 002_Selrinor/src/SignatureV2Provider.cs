/*
 * Builds a Signature Version 2 string from the method, lower-cased host, path and query, joined by
 * newlines. It signs that string with HMAC-SHA256 keyed by the UTF-8 secret and returns the Base64
 * result. The query is used in its given order.
 */
using System;
using System.Text;
using System.Security.Cryptography;

namespace Selrinor {
	public class SignatureV2Provider {
		byte[] secretKeyData;

		public SignatureV2Provider (string theSecretKey)
		{
			this.secretKeyData = Encoding.UTF8.GetBytes (theSecretKey);
		}

		public string GetSignature (string theHTTPMethod, Uri theURL)
		{
            StringBuilder code = new StringBuilder();
			code.Append (theHTTPMethod);
			code.Append ("\n");
			code.Append (theURL.Host.ToLower ());
            code.Append ("\n");
			string absPath = theURL.AbsolutePath;
			// An empty path is signed as "/".
			if (absPath.Length == 0) {
				absPath = "/";
			}
			code.Append (absPath);
            code.Append ("\n");
			string query = theURL.Query;
			// Uri.Query keeps its leading "?", which must not be part of the signed text.
			if (query.StartsWith ("?")) {
				query = query.Substring (1);
			}
			code.Append (query);

            byte[] signature = null;
            using (HMACSHA256 sha256 = new HMACSHA256(this.secretKeyData)) {
                signature = sha256.ComputeHash(Encoding.UTF8.GetBytes(code.ToString()));
            }
			return Bytes.EncodeBase64(signature);
		}
	}
}
