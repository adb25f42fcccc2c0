namespace Selrinor {
    /// <summary>
    /// Codes of the Glacier restorer's errors. An object still in cold storage has the same code
    /// as Repo's and Fark's "not downloadable", so either way it waits for its retrieval.
    /// </summary>
    public static class NSErrorCode {
        public const int Generic = -1;
        public const int NotFound = FError.ERROR_NOT_FOUND;
        public const int Cancelled = FError.ERROR_ABORT_REQUESTED;
        public const int GlacierObjectNotAvailableYet = FError.ERROR_NOT_DOWNLOADABLE;
    }
}
