/*
 * A single constant: the error domain name for UNC volume errors.
 */
namespace Selrinor
{
    public static class UNCVolumeConstants
    {
        public const string ErrorDomain = "UNCVolumeErrorDomain";
    }
}
