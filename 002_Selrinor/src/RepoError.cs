namespace Selrinor {
    /// <summary>
    /// Codes the validation steps get back from the repository.
    /// </summary>
    public enum RepoError {
        UNKNOWN_HEAD = FError.ERROR_NOT_FOUND,
        FILE_CHANGED = FError.ERROR_UNEXPECTED_CHUNK_BLOB_KEY
    }
}
