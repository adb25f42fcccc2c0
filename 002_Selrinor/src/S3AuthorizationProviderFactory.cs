/*
 * Picks the S3AuthorizationProvider for a signature version: 4 builds a
 * SignatureV4AuthorizationProvider with the region, 2 builds a SignatureV1AuthorizationProvider
 * from the keys alone, and any other number throws.
 */
namespace Selrinor
{
    using System;
    using System.Runtime.CompilerServices;

    public class S3AuthorizationProviderFactory
    {
        public static S3AuthorizationProvider GetProvider(Uri theUri, string theAccessKey, string theSecretKey, int theSignatureVersion, string theRegionName)
        {
            switch (theSignatureVersion)
            {
                case 2:
                case 4:
                    if (theSignatureVersion == 4)
                    {
                        return new SignatureV4AuthorizationProvider(theAccessKey, theSecretKey, theRegionName);
                    }
                    return new SignatureV1AuthorizationProvider(theAccessKey, theSecretKey);
            }
            // For example, version 3 reaches here and throws a plain Exception instead of
            // returning null.
            throw new Exception("invalid AWS request signature version " + theSignatureVersion);
        }
    }
}
