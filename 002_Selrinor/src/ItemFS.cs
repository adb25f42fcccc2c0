/*
 * Storage-backend abstraction over a tree of Item objects. A caller first obtains the root
 * directory item, lists children by name, and then creates, reads, overwrites, moves and removes
 * files and directories beneath it. Operations take both the relevant Item and its path string.
 * Four capability queries tell callers how the backend behaves. Every other operation takes a
 * TargetConnectionDelegate and reports failure details through a ref FError.
 */
namespace Selrinor {
    public interface ItemFS {
        string GetItemFSDescription();
        bool CanRemoveDirectoriesAtomically();
        bool UsesFolderIds();
        bool EnforcesUniqueFilenames();
        Item GetRootDirectoryItem(TargetConnectionDelegate theTCD, ref FError error);
        /// <summary>
        /// Children come back keyed by name, and duplicatesWereMerged is set by ref so the caller
        /// learns when same-named entries were folded together.
        /// </summary>
        System.Collections.Generic.Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error);
        Item CreateDirectory(string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error);
        bool RemoveDirectory(Item theItem, Item theParentDirectoryItem, string theItemPath, TargetConnectionDelegate theTCD, ref FError error);
        /// <summary>
        /// Reads length bytes starting at offset within the file into theOutBuffer.
        /// </summary>
        bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, System.IO.MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error);
        /// <summary>
        /// Writes length bytes of stream from offset as theName inside theDirectoryItem, with
        /// theExistingItem naming the file to overwrite, and returns the resulting Item.
        /// </summary>
        Item CreateOrOverwriteFileItemAtomically(System.IO.MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error);
        bool MoveItem(Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error);
        bool RemoveFileItem(Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error);
        ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error);
        /// <summary>
        /// theDays and theTier shape the restore request, and alreadyRestoredOrRestoring is set by
        /// ref to report an object already restored or in progress.
        /// </summary>
        bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error);
        bool RemoveItemById(string theItemId, TargetConnectionDelegate theTCD, ref FError error);
    }
}
