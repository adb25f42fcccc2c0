/*
 * Builds the value of a Signature Version 4 Authorization header for a Glacier HTTP request.
 * GetAuthorization reads the method, URI, headers and body from the connection and forms the
 * canonical request and the string to sign. A LocalGlacierSigner holding the secret key then
 * derives the signature for the request's date, region and the service name "glacier".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// Signs Glacier requests with AWS Signature Version 4 (service "glacier"). The signed headers
    /// are host and the x-amz-* headers the request carries; the payload hash covers the whole
    /// request body.
    /// </summary>
    public class GlacierAuthorizationProvider {
        private string accessKey;
        private GlacierSigner signer;

        public GlacierAuthorizationProvider(string theAccessKey, string theSecretKey) {
            accessKey = theAccessKey;
            signer = new LocalGlacierSigner(theSecretKey);
        }

        /// <summary>
        /// The request must already carry x-amz-date (yyyyMMddTHHmmssZ) and its other headers.
        /// </summary>
        public string GetAuthorization(AWSRegion theAWSRegion, HTTPConnection theConn, MemoryStream theRequestBody) {
            string amzDate = theConn.GetRequestHeader("x-amz-date");
            // The yyyyMMdd part of x-amz-date becomes the date of the credential scope. It must
            // match the date the signer uses to derive its key.
            string dateStamp = amzDate.Substring(0, 8);

            // Header names are lowercased and sorted ordinally, so the canonical header block and
            // the SignedHeaders list come out in the same order.
            SortedDictionary<string, string> headers = new SortedDictionary<string, string>(StringComparer.Ordinal);
            foreach (string key in theConn.GetRequestHeaderKeys()) {
                string name = key.ToLowerInvariant();
                if (name.Equals("host") || name.StartsWith("x-amz-")) {
                    headers[name] = theConn.GetRequestHeader(key).Trim();
                }
            }
            string signedHeaders = string.Join(";", headers.Keys);

            string query = theConn.URI.Query;
            if (query.StartsWith("?")) {
                query = query.Substring(1);
            }
            // A parameter without '=' gets an empty value appended, so "a" becomes "a=". The
            // parameters are then sorted ordinally, and their values are kept in the form the
            // URI's query gives them.
            List<string> queryParams = query.Length == 0 ? new List<string>() : query.Split('&').Select(p => p.Contains("=") ? p : p + "=").ToList();
            queryParams.Sort(StringComparer.Ordinal);

            // A null body is hashed as zero bytes.
            byte[] body = theRequestBody == null ? new byte[0] : theRequestBody.ToArray();
            StringBuilder canonicalRequest = new StringBuilder();
            canonicalRequest.Append(theConn.Method).Append("\n");
            canonicalRequest.Append(theConn.URI.AbsolutePath).Append("\n");
            canonicalRequest.Append(string.Join("&", queryParams)).Append("\n");
            foreach (KeyValuePair<string, string> header in headers) {
                canonicalRequest.Append(header.Key).Append(":").Append(header.Value).Append("\n");
            }
            // An extra newline after the last header line ends the header block, as the canonical
            // form requires.
            canonicalRequest.Append("\n");
            canonicalRequest.Append(signedHeaders).Append("\n");
            canonicalRequest.Append(SHA256Hash.HashData(body));

            string scope = dateStamp + "/" + theAWSRegion.RegionName + "/glacier/aws4_request";
            string stringToSign = "AWS4-HMAC-SHA256\n" + amzDate + "\n" + scope + "\n" + SHA256Hash.HashData(Encoding.UTF8.GetBytes(canonicalRequest.ToString()));
            string signature = signer.SignString(stringToSign, dateStamp, theAWSRegion.RegionName, "glacier");
            return "AWS4-HMAC-SHA256 Credential=" + accessKey + "/" + scope + ",SignedHeaders=" + signedHeaders + ",Signature=" + signature;
        }
    }
}
