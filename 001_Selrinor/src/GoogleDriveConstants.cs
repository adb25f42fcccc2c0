/*
 * Exposes a single fixed error domain string as a static property.
 */
namespace Selrinor;

public class GoogleDriveConstants {
    public static string ErrorDomain => "GoogleDriveErrorDomain";
}
