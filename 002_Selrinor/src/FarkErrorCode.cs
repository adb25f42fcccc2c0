namespace Selrinor {
    /// <summary>
    /// Codes of errors in Fark's error domain.
    /// </summary>
    public enum FarkErrorCode {
        ObjectNotFound = FError.ERROR_NOT_FOUND,
        ObjectIsInGlacier = FError.ERROR_NOT_DOWNLOADABLE
    }
}
