/*
 * Supplies a fixed error domain string through a static read-only property.
 */
namespace Selrinor {
    public class SqliteConstants {
        public static string ErrorDomain {
            get {
                return "SqliteConstantsErrorDomain";
            }
        }
    }
}
