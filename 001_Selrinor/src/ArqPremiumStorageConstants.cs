/*
 * Exposes the fixed error domain name for Arq premium storage.
 */
namespace Selrinor
{
	public class ArqPremiumStorageConstants
	{
		public static string ErrorDomain {
			get {
				return "ArqPremiumStorageErrorDomain";
			}
		}
	}
}
