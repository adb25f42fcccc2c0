namespace Selrinor {
    /// <summary>
    /// Codes of the remote item and item cache errors.
    /// </summary>
    public static class FErrorCode {
        public const int ItemNotFound = FError.ERROR_NOT_FOUND;
        public const int ItemsDBItemNotFound = FError.ERROR_NOT_FOUND;
        public const int ItemsDBCacheNotLoaded = FError.ERROR_CACHE_NOT_LOADED;
        public const int ItemsDBItemExists = FError.ERROR_ITEM_EXISTS;
        public const int ItemsDBReadCacheFailure = -1;
        public const int QueryNoRows = -1;
    }
}
