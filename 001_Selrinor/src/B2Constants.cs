/*
 * Exposes a single fixed error domain string as a static property.
 */
namespace Selrinor;

public class B2Constants {
    public static string ErrorDomain => "B2ErrorDomain";
}
