/*
 * Signs a string with an HMAC-SHA256 key derived from a stored secret key, using the chained key
 * derivation of AWS Signature Version 4, and returns the signature as hex text.
 */
using System.Text;
using System.Security.Cryptography;

namespace Selrinor {
    // Taken from http://docs.aws.amazon.com/general/latest/gr/signature-v4-examples.html

    public class LocalGlacierSigner : GlacierSigner {
        private string secretKey;

        public LocalGlacierSigner(string theSecretKey) {
            secretKey = theSecretKey;
        }

        public string SignString(string theString, string theDateStamp, string theRegionName, string theServiceName) {
            byte[] secretKeyBytes = Encoding.UTF8.GetBytes("AWS4" + secretKey);

            // Each step keys HMAC with the previous result, in this order: the prefixed secret,
            // date stamp, region, service, then the fixed request terminator. The last HMAC, over
            // the input string, is the signature, so changing any earlier input changes every
            // later key.
            byte[] dateKey = SignString(theDateStamp, secretKeyBytes);
            byte[] dateRegionKey = SignString(theRegionName, dateKey);
            byte[] dateRegionServiceKey = SignString("glacier", dateRegionKey);
            byte[] signingKey = SignString("aws4_request", dateRegionServiceKey);
            byte[] signedBytes = SignString(theString, signingKey);
            return Strings.HexStringWithBytes(signedBytes);
        }

        private byte[] SignString(string theString, byte[] theKey) {
            byte[] stringBytes = Encoding.UTF8.GetBytes(theString);
            using (HMACSHA256 hmac = new HMACSHA256(theKey)) {
                return hmac.ComputeHash(stringBytes);
            }
        }
    }
}
