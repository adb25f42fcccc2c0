using System.Collections.Generic;

namespace Selrinor {
    /// <summary>
    /// Item to be scanned
    /// </summary>
    public interface ScanItem {
        /// <summary>
        /// For logging
        /// </summary>
        string GetPath();
        /// <summary>
        /// Gather up files from this item.  Return false if error was set, otherwise true.
        /// Recurses into subdirectories, enquening items.
        /// </summary>
        /// <param name="theFSD">For reporting issues</param>
        /// <param name="theFTR">For reporting issues</param>
        bool Process(FileScannerDelegate theFSD, FilesToRescanDB theFTR, ref FError error);

        /// <summary>
        /// Subtrees represented by items in this list should
        /// be scanned before any of the remainder of the queue.
        ///
        /// This scheme was designed to minimize pack sizes.
        /// As we recurse through subdirs, we want to scan those
        /// whole subtrees then read more items, so that those items can
        /// be packed together.  (They are likely related.)
        /// </summary>
        List<ScanItem> GetItemsToInsertInFrontOfQueue();
    }
}
