/*
 * Holds the error domain string used to tag S3 service errors.
 */
namespace Selrinor
{
    public class S3ServiceConstants
    {
        public static string ErrorDomain { get { return "S3ServiceErrorDomain"; } }
    }
}
