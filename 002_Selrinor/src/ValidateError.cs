namespace Selrinor {
    /// <summary>
    /// Codes of errors in BucketValidator's error domain.
    /// </summary>
    public enum ValidateError {
        MISSING_ITEMS = FError.ERROR_NOT_FOUND,
        ABORTED = FError.ERROR_ABORT_REQUESTED
    }
}
