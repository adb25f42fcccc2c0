/*
 * Fixed strings for OneDrive access: the error domain, the space-separated OAuth scopes, and the
 * same client id string as MSGraphConstants.
 */
namespace Selrinor
{
  public class OneDriveConstants
  {
    public static string ErrorDomain { get { return "OneDriveErrorDomain"; } }

    public static string OAuthScope {  get { return "wl.offline_access wl.skydrive wl.skydrive_update wl.emails"; } }

    public static string ClientId { get { return "15441846461812120d434217190d144218130d421413420d441010161516154618154142"; } }
  }
}
