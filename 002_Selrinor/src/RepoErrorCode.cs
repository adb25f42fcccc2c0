namespace Selrinor {
    /// <summary>
    /// Codes of errors in Repo's error domain.
    /// </summary>
    public enum RepoErrorCode {
        RepoInvalidParameter = -1,
        RepoBlobNotFound = FError.ERROR_NOT_FOUND,
        RepoAbortRequested = FError.ERROR_ABORT_REQUESTED,
        RepoEventuallyConsistent = FError.ERROR_DELAYS_IN_S3_EVENTUAL_CONSISTENCY,
        RepoBlobIsInGlacier = FError.ERROR_NOT_DOWNLOADABLE,
        RepoCompressionFailed = FError.ERROR_CORRUPT_BLOB
    }
}
