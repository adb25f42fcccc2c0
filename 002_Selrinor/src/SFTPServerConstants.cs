/*
 * Supplies the error-domain string used for SFTP server errors.
 */
namespace Selrinor
{
	public class SFTPServerConstants
	{
		public static string ErrorDomain {
			get {
				return "SFTPServerErrorDomain";
			}
		}
	}
}
