/*
 * Sets S3 authorization on an HTTP connection from a content SHA-256 and the current time, and
 * reports its signature version.
 */
namespace Selrinor {
    public interface S3AuthorizationProvider {
        int GetSignatureVersion();
        bool SetAuthorizationOnHTTPConnection(HTTPConnection theConn, string theContentSHA256, System.DateTime theNow, ref FError error);
    }
}
