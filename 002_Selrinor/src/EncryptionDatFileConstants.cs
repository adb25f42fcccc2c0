/*
 * Provides only the error domain name for encryption data file errors.
 */
namespace Selrinor
{
	public class EncryptionDatFileConstants
	{
		public static string GetErrorDomain() {
			return "EncryptionDatFileErrorDomain";
		}
		
		public EncryptionDatFileConstants()
		{
		}
	}
}
