/*
 * Fixed strings for the Microsoft Graph integration: the error domain, the space-separated OAuth
 * scopes to request, and the client id.
 */
namespace Selrinor
{
    class MSGraphConstants
    {
        public static string ErrorDomain { get { return "MSGraphErrorDomain"; } }

        public static string OAuthScope { get { return "Files.ReadWrite Files.ReadWrite.All User.Read offline_access"; } }

        public static string ClientId { get { return "15441846461812120d434217190d144218130d421413420d441010161516154618154142"; } }
    }
}
