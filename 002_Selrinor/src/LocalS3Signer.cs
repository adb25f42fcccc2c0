/*
 * Signs a string with HMAC-SHA1 keyed by the stored secret and returns the digest as Base64.
 */
using System;
using System.Text;

namespace Selrinor
{
    public class LocalS3Signer
    {
        private string secretKey;

        public LocalS3Signer(string theSecretKey)
        {
            secretKey = theSecretKey;
        }

        public string Sign(string theString, ref FError error)
        {
            // Both key and string are taken as ASCII bytes, so non-ASCII characters become '?'
            // before hashing.
            Encoding encoding = Encoding.ASCII;
            System.Security.Cryptography.HMACSHA1 signer = new System.Security.Cryptography.HMACSHA1(encoding.GetBytes(secretKey));
            signer.Initialize();
            return Convert.ToBase64String(signer.ComputeHash(encoding.GetBytes(theString)));
        }
    }
}
