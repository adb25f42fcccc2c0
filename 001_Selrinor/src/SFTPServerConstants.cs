/*
 * Holds the error domain string used to tag SFTP server errors.
 */
namespace Selrinor
{
    public class SFTPServerConstants
    {
        public static string ErrorDomain { get { return "SFTPServerErrorDomain"; } }
    }
}
