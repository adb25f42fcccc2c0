namespace Selrinor {
    /// <summary>
    /// Codes the file scanner delegates report.
    /// </summary>
    public enum FileScannerError {
        ABORTED = FError.ERROR_ABORT_REQUESTED
    }
}
