namespace Selrinor {
    /// <summary>
    /// Codes of errors in PackSet's error domain.
    /// </summary>
    public enum PackSetErrorCode {
        PackSetObjectNotFoundForSHA1 = FError.ERROR_NOT_FOUND
    }
}
