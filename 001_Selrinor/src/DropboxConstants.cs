/*
 * Exposes an error domain name and a client ID as fixed static strings.
 */
namespace Selrinor;

public class DropboxConstants {
    public static string ErrorDomain => "DropboxErrorDomain";

    public static string ClientId => "DROPBOX_CLIENT_ID_PLACEHOLDER";
}
