namespace Selrinor {
    /// <summary>
    /// ScanItems to be validated.
    /// </summary>
    public interface ValidateItem {
        /// <summary>
        /// Path to folder being scanned.
        /// </summary>
        string GetPath();
    }
}
