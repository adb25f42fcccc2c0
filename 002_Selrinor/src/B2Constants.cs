/*
 * Exposes the fixed error domain name used for B2 errors.
 */
namespace Selrinor {
    public class B2Constants {
        public static string ErrorDomain { get { return "B2ErrorDomain"; } }
    }
}
