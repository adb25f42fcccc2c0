/*
 * Keeps a per-target SQLite cache of remote item listings in two tables. The items table has one
 * row per full path, and loaded_directories records which directory listings have been cached.
 * NewTargetItemsDB opens or creates the file, adds missing columns and steps the schema version up
 * to 6, clearing the cache at several steps. Reads and single-item writes refuse to work on a
 * directory that is not marked loaded; SetItemsByName is what marks it and fills it. Reference
 * counts follow a clear, mark, then query sequence, and failures are reported through bool or null
 * returns plus a ref FError.
 */
using System;
using System.Collections.Generic;
using Selrinor;
using System.Data.SQLite;

namespace Selrinor {
    public class TargetItemsDB : IDisposable {
        /// <summary>
        /// Returns null when any step of Init fails, with error passed through by reference, so
        /// callers must check for null rather than catch.
        /// </summary>
        public static TargetItemsDB NewTargetItemsDB(string theTargetUUID, ref FError error) {
            return new TargetItemsDB().Init(theTargetUUID, ref error);
        }
        /// <summary>
        /// A private constructor means every instance goes through Init, so db is always open and
        /// migrated on a returned object.
        /// </summary>
        private TargetItemsDB() {}
        private TargetItemsDB Init(string theTargetUUID, ref FError error) {
            targetUUID = theTargetUUID;
            // One database file per target: a UUID "abc" maps to <user
            // library>/Cache/abc/items.db.
            dbPath = UserLibrary.GetArqUserLibraryPath() + "/Cache/" + theTargetUUID + "/items.db";
            // SQLite does not create missing directories, so the parent folder must exist before
            // Open can create the file.
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(dbPath, ref error)) {
                return null;
            }
            // OpenDatabase creates both tables when missing, so the column checks below always
            // find an items table to inspect.
            this.db = OpenDatabase(dbPath, ref error);
            if (this.db == null) {
                return null;
            }

            // Check for the presence of the checksum column which was added later.
            if (!this.db.ColumnExistsInTable("checksum", "items")) {
                if (!this.db.ExecuteUpdate("ALTER TABLE items ADD COLUMN checksum TEXT")) {
                    error = new FError(GetErrorDomain(), this.db.LastErrorCode, "add checksum column: " + this.db.LastErrorMessage);
                    return null;
                }
                // Both DELETEs share one transaction, so either both tables are emptied or, after
                // Rollback, neither is.
                if (!this.db.BeginTransaction()) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db begin transaction: " + this.db.LastErrorMessage);
                    return null;
                }
                if (this.db.ExecuteUpdate("DELETE FROM items") && this.db.ExecuteUpdate("DELETE FROM loaded_directories")) {
                    if (!this.db.Commit()) {
                        error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "commit in Init() failed: " + this.db.LastErrorMessage);
                        return null;
                    }
                } else {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db delete: " + this.db.LastErrorMessage);
                    this.db.Rollback();
                    return null;
                }
            }
            
            // Check for the presence of the refcount column which was added later.
            if (!this.db.ColumnExistsInTable("refcount", "items")) {
                // refcount is not in OpenDatabase's CREATE TABLE, so this ALTER also runs on every
                // new file. SQLite requires a non-null default when adding a NOT NULL column, and
                // the default of 0 makes all existing rows count as unreferenced.
                if (!this.db.ExecuteUpdate("ALTER TABLE items ADD COLUMN refcount INTEGER NOT NULL DEFAULT 0")) {
                    error = new FError(GetErrorDomain(), this.db.LastErrorCode, "add refcount column: " + this.db.LastErrorMessage);
                    return null;
                }
            }

            // Check the version of the schema and run any necessary alterations
            if (GetSchemaVersion() == 0) {
                // Create an index on the slashed directory
                if (!this.db.ExecuteUpdate("CREATE INDEX items_slashed_directory ON items (slashed_directory)")) {
                    error = new FError(GetErrorDomain(), this.db.LastErrorCode, "create items_slashed_directory index: " + this.db.LastErrorMessage);
                    return null;
                }
                
                // Move to the next schema level
                if (!SetSchemaVersion(1, ref error)) {
                    return null;
                }
            }

            // The version blocks are separate ifs rather than else-ifs, and each one re-reads the
            // version, so a single Init walks a file from any older version up to 6. For example,
            // a file at 3 runs the 3→4, 4→5 and 5→6 steps in turn. A new file starts at 0 because
            // GetSchemaVersion seeds the row with 0.
            if (GetSchemaVersion() == 1) {
                // Clear the cached items
                if (!this.db.BeginTransaction()) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db begin transaction: " + this.db.LastErrorMessage);
                    return null;
                }
                // Clearing can be repeated safely: if the commit succeeds but the version bump
                // below fails, the next Init simply clears again.
                if (this.db.ExecuteUpdate("DELETE FROM items") && this.db.ExecuteUpdate("DELETE FROM loaded_directories")) {
                    if (!this.db.Commit()) {
                        error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "commit in Init() failed: " + this.db.LastErrorMessage);
                        return null;
                    }
                } else {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db delete: " + this.db.LastErrorMessage);
                    this.db.Rollback();
                    return null;
                }

                // Move to the next schema level
                if (!SetSchemaVersion(2, ref error)) {
                    return null;
                }
            }

            // The version-2 step adds indexes on is_directory and refcount, the columns filtered
            // by GetPathsOfUnreferencedFilesInDirectory and
            // GetTotalSizeOfReferencedFilesInDirectory.
            if (GetSchemaVersion() == 2) {
                // Add some handy indexes
                if (!this.db.BeginTransaction()) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db begin transaction: " + this.db.LastErrorMessage);
                    return null;
                }
                // Both CREATE INDEX statements share one transaction, so a failure of either rolls
                // back both and the version stays at 2.
                if (this.db.ExecuteUpdate("CREATE INDEX items_is_directory ON items (is_directory)") && this.db.ExecuteUpdate("CREATE INDEX items_refcount ON items (refcount)")) {
                    if (!this.db.Commit()) {
                        error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "commit in Init() failed: " + this.db.LastErrorMessage);
                        return null;
                    }
                } else {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db delete: " + this.db.LastErrorMessage);
                    this.db.Rollback();
                    return null;
                }

                // Move to the next schema level
                if (!SetSchemaVersion(3, ref error)) {
                    return null;
                }
            }

            if (GetSchemaVersion() == 3) {
                // Clear the cached items
                if (!this.db.BeginTransaction()) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db begin transaction: " + this.db.LastErrorMessage);
                    return null;
                }
                if (this.db.ExecuteUpdate("DELETE FROM items") && this.db.ExecuteUpdate("DELETE FROM loaded_directories")) {
                    if (!this.db.Commit()) {
                        error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "commit in Init() failed: " + this.db.LastErrorMessage);
                        return null;
                    }
                } else {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db delete: " + this.db.LastErrorMessage);
                    this.db.Rollback();
                    return null;
                }
            
                // Move to the next schema level
                if (!SetSchemaVersion(4, ref error)) {
                    return null;
                }
            }

            if (GetSchemaVersion() == 4) {
                // Only clear the cached items for Dropbox targets
                bool isDropbox = false;
                // Finds this target's type by matching UUIDs in the target factory's list. If no
                // target matches, the flag stays false, nothing is cleared, and the version still
                // moves to 5.
                foreach (Target target in TargetFactory.SharedTargetFactory.GetSortedTargets()) {
                    if (target.UUID.Equals(targetUUID)) {
                        // Only the first target whose UUID matches is considered, because of the
                        // break.
                        isDropbox = target.TargetType.Equals(TargetType.Dropbox);
                        break;
                    }
                }
                if (isDropbox) {
                    if (!this.db.BeginTransaction()) {
                        error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db begin transaction: " + this.db.LastErrorMessage);
                        return null;
                    }
                    if (this.db.ExecuteUpdate("DELETE FROM items") && this.db.ExecuteUpdate("DELETE FROM loaded_directories")) {
                        if (!this.db.Commit()) {
                            error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "commit in Init() failed: " + this.db.LastErrorMessage);
                            return null;
                        }
                    } else {
                        error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db delete: " + this.db.LastErrorMessage);
                        this.db.Rollback();
                        return null;
                    }
                }

                // Move to the next schema level
                if (!SetSchemaVersion(5, ref error)) {
                    return null;
                }
            }

            // Unlike the version-4 step, this clear runs for every target regardless of type.
            if (GetSchemaVersion() == 5) {
                // Clear the cached items
                if (!this.db.BeginTransaction()) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db begin transaction: " + this.db.LastErrorMessage);
                    return null;
                }
                if (this.db.ExecuteUpdate("DELETE FROM items") && this.db.ExecuteUpdate("DELETE FROM loaded_directories")) {
                    if (!this.db.Commit()) {
                        error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "commit in Init() failed: " + this.db.LastErrorMessage);
                        return null;
                    }
                } else {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db delete: " + this.db.LastErrorMessage);
                    this.db.Rollback();
                    return null;
                }
            
                // Move to the next schema level
                if (!SetSchemaVersion(6, ref error)) {
                    return null;
                }
            }

            // The returned instance owns an open connection that is released by Dispose or
            // Destroy.
            return this;
        }

        /// <summary>
        /// Sums sizes of referenced items anywhere under theDirectory, subdirectories included,
        /// because the match is on the prefix. For example, "/a" becomes "/a/", which matches rows in
        /// "/a/" and "/a/b/".
        /// </summary>
        public bool GetTotalSizeOfReferencedFilesInDirectory(string theDirectory, ref ulong outSize, ref FError error) {
            // The substr test is a prefix match that compares characters literally, so % or _ in a
            // directory name has no wildcard meaning here. Only rows with refcount above 0 are
            // counted, which means rows marked by SetReferenceCountOfFileAtPath since the last
            // ClearReferenceCounts.
            string query = "SELECT SUM(file_size) FROM items WHERE refcount > 0 AND substr(slashed_directory, 1, length(?)) = ?";
            List<object> qargs = new List<object>();
            string slashedPath = Strings.GetStringByAppendingTrailingSlash(theDirectory);
            qargs.Add(slashedPath);
            qargs.Add(slashedPath);
            using (HSResultSet rs = this.db.ExecuteQuery(query, qargs)) {
                if (rs == null) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db select sum(file_size): " + this.db.LastErrorMessage);
                    return false;
                }
                // An aggregate without GROUP BY always yields exactly one row, so the result of
                // Next is not checked.
                rs.Next();
                outSize = (ulong)rs.GetLongForColumnIndex(0);
                return true;
            }
        }
        
        /// <summary>
        /// path is the primary key of items, giving one row per full path. slashed_directory holds
        /// the parent directory with a trailing slash, while loaded_directories stores directory
        /// paths exactly as callers pass them.
        /// </summary>
        static HSDatabase OpenDatabase(string theDBPath, ref FError error) { 
            HSDatabase db = new HSDatabase(theDBPath);
            if (!db.Open(ref error)) {
                return null;
            }
            if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS loaded_directories (path TEXT NOT NULL PRIMARY KEY)")) {
                error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "db create table: " + db.LastErrorMessage);
                return null;
            }
            // This statement omits refcount; Init adds that column afterwards.
            if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS items (path TEXT NOT NULL PRIMARY KEY, slashed_directory TEXT NOT NULL, name TEXT NOT NULL, item_id TEXT, parent_id TEXT, is_directory INT, file_size INTEGER, file_last_modified REAL, storage_class TEXT, checksum TEXT)")) {
                error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "db create table: " + db.LastErrorMessage);
                return null;
            }
            return db;
        }

        /// <summary>
        /// Only some failures use this domain. Others are reported under
        /// SqliteConstants.ErrorDomain or ItemsDB.GetErrorDomain(), so callers matching on a domain
        /// must check the right one.
        /// </summary>
        public string GetErrorDomain() {
            return "TargetItemsDBErrorDomain";
        }

        /// <summary>
        /// The parent directory is derived from thePath, for example "/a/b.txt" gives "/a". That
        /// string must equal a path stored in loaded_directories exactly, so it must be in the same
        /// form SetItemsByName was given. A null result means either ItemsDBCacheNotLoaded (no
        /// listing is cached) or ItemsDBItemNotFound (the listing is cached but has no such item).
        /// </summary>
        public Item GetItem(string thePath, ref FError error) {
            string dir = Strings.GetStringByDeletingLastPathComponent(thePath);
            bool isLoaded = false;
            if (!CacheIsLoadedForDirectory(ref isLoaded, dir, ref error)) {
                return null;
            }
            if (!isLoaded) {
                error = new FError(ItemsDB.GetErrorDomain(), FErrorCode.ItemsDBCacheNotLoaded, "GetItem: cache not loaded for " + thePath);
                return null;
            }
            
            // SQL identifiers are case-insensitive, so PATH refers to the path column.
            string query = ("SELECT name, item_id, parent_id, is_directory, file_size, file_last_modified, storage_class, checksum FROM items WHERE PATH = ?");
            List<object> qargs = new List<object>();
            qargs.Add(thePath);
            using (HSResultSet rs = this.db.ExecuteQuery(query, qargs)) {                
                if (rs == null) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db select: " + this.db.LastErrorMessage);
                    return null;
                }
                Item item = null;
                // Because the directory was checked as loaded, a missing row means the item is
                // known to be absent rather than simply uncached.
                if (!rs.Next()) {
                    error = new FError(ItemsDB.GetErrorDomain(), FErrorCode.ItemsDBItemNotFound, thePath + " not found");
                } else {
                    item = new Item();
                    item.Name = rs.GetStringForColumnIndex(0);
                    item.ItemId = rs.GetStringForColumnIndex(1);
                    item.ParentId = rs.GetStringForColumnIndex(2);
                    item.IsDirectory = rs.GetBoolForColumnIndex(3);
                    item.FileSize = rs.GetUInt64ForColumnIndex(4);
                    // file_last_modified holds seconds since the reference date as a REAL. When it
                    // is NULL, UtcFileLastModified keeps the Item's default value.
                    if (!rs.IsNullForColumnIndex(5)) {
                        item.UtcFileLastModified = Dates.UtcDateWithTimeIntervalSinceReferenceDate(rs.GetDoubleForColumnIndex(5));
                    }
                    item.StorageClass = rs.GetStringForColumnIndex(6);
                    item.Checksum = rs.GetStringForColumnIndex(7);
                }
                return item;
            }
        }
        
        /// <summary>
        /// Returns only the items directly in theDirectory: "/a" becomes "/a/" and is compared by
        /// equality, so rows under "/a/b/" are excluded. A loaded directory with no items yields an
        /// empty dictionary, not null.
        /// </summary>
        public Dictionary<string,Item> GetItemsByName(string theDirectory, ref FError error) {
            bool isLoaded = false;
            if (!CacheIsLoadedForDirectory(ref isLoaded, theDirectory, ref error)) {
                return null;
            }
            if (!isLoaded) {
                error = new FError(ItemsDB.GetErrorDomain(), FErrorCode.ItemsDBCacheNotLoaded, "GetItemsByName: cache not loaded for " + theDirectory);
                return null;
            }
            string query = "SELECT name, item_id, parent_id, is_directory, file_size, file_last_modified, storage_class, checksum FROM items WHERE slashed_directory = ?";
            List<object> qargs = new List<object>();
            string slashedPath = Strings.GetStringByAppendingTrailingSlash(theDirectory);
            qargs.Add(slashedPath);
            using (HSResultSet rs = this.db.ExecuteQuery(query, qargs)) {
                if (rs == null) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db select items: " + this.db.LastErrorMessage);
                    return null;
                }
                Dictionary<string,Item> itemsByName = new Dictionary<string, Item>();
                try {
                    while (rs.Next()) {
                        Item item = new Item();
                        item.Name = rs.GetStringForColumnIndex(0);
                        item.ItemId = rs.GetStringForColumnIndex(1);
                        item.ParentId = rs.GetStringForColumnIndex(2);
                        item.IsDirectory = rs.GetBoolForColumnIndex(3);
                        item.FileSize = rs.GetUInt64ForColumnIndex(4);
                        if (!rs.IsNullForColumnIndex(5)) {
                            item.UtcFileLastModified = Dates.UtcDateWithTimeIntervalSinceReferenceDate(rs.GetDoubleForColumnIndex(5));
                        }
                        item.StorageClass = rs.GetStringForColumnIndex(6);
                        item.Checksum = rs.GetStringForColumnIndex(7);
                        // Dictionary.Add throws on a duplicate name. The catch below turns that,
                        // or any reader exception, into a null result with
                        // ItemsDBReadCacheFailure.
                        itemsByName.Add(item.Name, item);
                    }
                }
                catch (Exception e) {
                    error = new FError(GetErrorDomain(), FErrorCode.ItemsDBReadCacheFailure, "Error reading cached item list for " + theDirectory + ": " + e.Message);
                    return null;
                }
                return itemsByName;
            }
        }
        
        /// <summary>
        /// Replaces a directory's whole cached listing. If any step fails the transaction is rolled
        /// back, so both the previous rows and the previous loaded flag survive unchanged.
        /// </summary>
        public bool SetItemsByName(Dictionary<string,Item> theItemsByName, string theDirectory, ref FError error) {
            // Insert the Items in a transaction so that this can be performed as fast as possible.
            if (!db.BeginTransaction()) {
                error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "begin transaction in SetItemsByName failed: " + db.LastErrorMessage);
                return false;
            }
            bool ret = DoSetItemsByName(theItemsByName, theDirectory, ref error);
            if (ret) {
                if (!db.Commit()) {
                    error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "commit in SetItemsByName failed: " + db.LastErrorMessage);
                    return false;
                }
            } else {
                db.Rollback();
            }
            return ret;
        }

        /// <summary>
        /// Must run inside SetItemsByName's transaction. It marks the directory loaded, deletes the
        /// rows directly in it, and then inserts one row per item. Re-inserted rows get refcount 0
        /// because the INSERT leaves that column to its default.
        /// </summary>
        private bool DoSetItemsByName(Dictionary<string, Item> theItemsByName, string theDirectory, ref FError error) {
            bool isLoaded = false;
            if (!CacheIsLoadedForDirectory(ref isLoaded, theDirectory, ref error)) {
                return false;
            }
            if (!isLoaded) {
                // Update cache state.
                List<object> qargs = new List<object>();
                qargs.Add(theDirectory);
                // The insert happens only when the directory is absent, because path is the
                // primary key and a second insert for the same directory would fail.
                if (!db.ExecuteUpdate("INSERT INTO loaded_directories (path) VALUES (?)", qargs)) {
                    error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "insert into loaded_directories: " + db.LastErrorMessage);
                    return false;
                }
            }
            // Delete the Item rows.
            string slashedPath = Strings.GetStringByAppendingTrailingSlash(theDirectory);
            List<object> qargs2 = new List<object>();
            qargs2.Add(slashedPath);
            // Only rows directly in this directory are removed; rows and loaded flags for
            // subdirectories stay.
            if (!db.ExecuteUpdate("DELETE FROM items WHERE slashed_directory = ?", qargs2)) {
                error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "delete items: " + db.LastErrorMessage);
                return false;
            }
            
            log.Debug("inserting " + theItemsByName.Count + " rows into the cache db for " + theDirectory);
            // The rows were already deleted above, so DeleteAndInsertItem's own per-path delete
            // finds nothing here. Each path is built from theDirectory plus item.Name, so the
            // dictionary keys themselves are never stored.
            foreach (Item item in theItemsByName.Values) {
                if (!DeleteAndInsertItem(item, theDirectory, ref error)) {
                    return false;
                }
            }
            log.Debug("inserted " + theItemsByName.Count + " rows into the cache db for " + theDirectory);
            return true;
        }

        /// <summary>
        /// Clears a whole subtree. For "/a", the loaded flags "/a" and any "/a/…" entry are
        /// deleted, along with every item whose slashed_directory starts with "/a/", such as "/a/"
        /// and "/a/b/". Affected directories then read as not loaded until SetItemsByName runs
        /// again.
        /// </summary>
        public bool ClearItemsByName(string theDirectory, ref FError error) {
            string slashedPath = Strings.GetStringByAppendingTrailingSlash(theDirectory);
            List<object> qargs = new List<object>();
            qargs.Add(theDirectory);
            qargs.Add(slashedPath + "%");
            if (!db.ExecuteUpdate("DELETE FROM loaded_directories WHERE path = ? OR path LIKE ?", qargs)) {
                return false;
            }
            // The argument list is reused, so it must be cleared before binding the single pattern
            // for the second statement.
            qargs.Clear();
            qargs.Add(slashedPath + "%");
            if (!db.ExecuteUpdate("DELETE FROM items WHERE slashed_directory LIKE ?", qargs)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Dispose runs first so the connection is closed before the file is removed. Afterwards db
        /// is null and the instance can no longer be used. A file that is already missing counts as
        /// success.
        /// </summary>
        public bool Destroy(ref FError error) {
            Dispose();
            if (FileManager.SharedFileManager.ItemExistsAtPath(dbPath)) {
                if (!FileManager.SharedFileManager.RemoveItemAtPath(dbPath, ref error)) {
                    log.Debug("failed to delete database file " + dbPath + ": " + error.Description);
                    return false;
                }
                log.Debug("deleted database file " + dbPath);
            }
            return true;
        }
        
        /// <summary>
        /// Inserts the item only if no row exists at its path. In that case existingItem receives
        /// the stored row, error is set to ItemsDBItemExists, and nothing is written. The check and
        /// the insert share one transaction.
        /// </summary>
        public bool AddItem(Item theItem, string theDirectory, ref Item existingItem, ref FError error) {
            bool isLoaded = false;
            if (!CacheIsLoadedForDirectory(ref isLoaded, theDirectory, ref error)) {
                return false;
            }
            if (!isLoaded) {
                error = new FError(GetErrorDomain(), FErrorCode.ItemsDBCacheNotLoaded, "AddOrItem: cache not loaded for " + theDirectory);
                return false;
            }            
            
            if (!db.BeginTransaction()) {
                error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "begin transaction: " + db.LastErrorMessage);
                return false;
            }
            
            bool ret = InsertItem(theItem, theDirectory, ref existingItem, ref error);
            if (ret) {
                if (!db.Commit()) {
                    error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "commit in AddItem failed: " + db.LastErrorMessage);
                    return false;
                }
            } else {
                db.Rollback();
            }
            return ret;
        }
        
        /// <summary>
        /// Gives replace semantics: any row at the item's path is deleted and written again, which
        /// also resets its refcount to 0.
        /// </summary>
        public bool AddOrReplaceItem(Item theItem, string theDirectory, ref FError error) {
            bool isLoaded = false;
            if (!CacheIsLoadedForDirectory(ref isLoaded, theDirectory, ref error)) {
                return false;
            }
            if (!isLoaded) {
                error = new FError(GetErrorDomain(), FErrorCode.ItemsDBCacheNotLoaded, "AddOrReplaceItem: cache not loaded for " + theDirectory);
                return false;
            }            
            
            if (!db.BeginTransaction()) {
                error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "begin transaction: " + db.LastErrorMessage);
                return false;
            }
            
            bool ret = DeleteAndInsertItem(theItem, theDirectory, ref error);
            if (ret) {
                if (!db.Commit()) {
                    error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "commit in AddOrReplaceItem failed: " + db.LastErrorMessage);
                    return false;
                }
            } else {
                db.Rollback();
            }
            return ret;
        }
        
        /// <summary>
        /// Deleting a name that has no row still succeeds, because a DELETE that matches zero rows
        /// is not an error. Only the exact directory is matched, so the cached children of a
        /// removed subdirectory stay; ClearItemsByName removes a subtree.
        /// </summary>
        public bool RemoveItem(string theItemName, string theDirectory, ref FError error) {
            bool isLoaded = false;
            if (!CacheIsLoadedForDirectory(ref isLoaded, theDirectory, ref error)) {
                return false;
            }
            if (!isLoaded) {
                error = new FError(GetErrorDomain(), FErrorCode.ItemsDBCacheNotLoaded, "RemoveItem: cache not loaded for " + theDirectory);
                return false;
            }            
            
            string slashedPath = Strings.GetStringByAppendingTrailingSlash(theDirectory);
            List<object> qargs = new List<object>();
            qargs.Add(theItemName);
            qargs.Add(slashedPath);
            if (!db.ExecuteUpdate("DELETE FROM items WHERE name = ? AND slashed_directory = ?", qargs)) {
                error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "delete items: " + db.LastErrorMessage);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Starts a mark pass. Reset every count to 0, call SetReferenceCountOfFileAtPath for each
        /// path still in use, then read GetPathsOfUnreferencedFilesInDirectory or
        /// GetTotalSizeOfReferencedFilesInDirectory. Skipping this reset would leave marks from an
        /// earlier pass in place.
        /// </summary>
        public bool ClearReferenceCounts(ref FError error) {
            List<object> qargs = new List<object>();
            if (!db.ExecuteUpdate("UPDATE items SET refcount = 0", qargs)) {
                error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "set refcount to 0: " + db.LastErrorMessage);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Sets the count to 1 rather than incrementing it, so marking a path twice counts once. A
        /// path with no row updates nothing and still returns true.
        /// </summary>
        public bool SetReferenceCountOfFileAtPath(string path, ref FError error) {
            List<object> qargs = new List<object>();
            qargs.Add(path);
            if (!db.ExecuteUpdate("UPDATE items SET refcount = 1 WHERE path = ?", qargs)) {
                error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "set refcount: " + db.LastErrorMessage);
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// Uses the same literal prefix match as the total-size query, so "/a" also covers files
        /// under "/a/b/". Directory rows are excluded by is_directory = 0.
        /// </summary>
        public List<string> GetPathsOfUnreferencedFilesInDirectory(string dir, ref FError error) {
            List<object> qargs = new List<object>();
            string slashedDir = Strings.GetStringByAppendingTrailingSlash(dir);
            qargs.Add(slashedDir);
            qargs.Add(slashedDir);
            using (HSResultSet rs = this.db.ExecuteQuery("SELECT path FROM items WHERE refcount = 0 AND is_directory = 0 AND substr(slashed_directory, 1, length(?)) = ?", qargs)) {
                
                if (rs == null) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db select paths: " + this.db.LastErrorMessage);
                    return null;
                }
                List<string> paths = new List<string>();
                try {
                    while (rs.Next()) {
                        paths.Add(rs.GetStringForColumnIndex(0));
                    }
                }
                catch (Exception e) {
                    error = new FError(GetErrorDomain(), FErrorCode.ItemsDBReadCacheFailure, "Error reading unreferenced files for " + dir + ": " + e.Message);
                    return null;
                }
                return paths;
            }   
        }
        
        // Caller must start and commit or roll back the transaction.
        bool InsertItem(Item theItem, string theDirectory, ref Item existingItem, ref FError error) {
            // The joined path is the primary key. It must therefore equal the string later given
            // to GetItem and SetReferenceCountOfFileAtPath for those calls to find the row.
            string path = Strings.GetStringByAppendingPathComponent(theDirectory, theItem.Name);
            
            // Return error if another thread inserted the item first.
            string query = ("SELECT name, item_id, parent_id, is_directory, file_size, file_last_modified, storage_class, checksum FROM items WHERE PATH = ?");
            List<object> qargs = new List<object>();
            qargs.Add(path);
            using (HSResultSet rs = this.db.ExecuteQuery(query, qargs)) {                
                if (rs == null) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db select: " + this.db.LastErrorMessage);
                    return false;
                }
                // An existing row is copied out field by field, in the same way GetItem reads it,
                // and reported as ItemsDBItemExists so the caller can compare it with theItem.
                if (rs.Next()) {
                    existingItem = new Item();
                    existingItem.Name = rs.GetStringForColumnIndex(0);
                    existingItem.ItemId = rs.GetStringForColumnIndex(1);
                    existingItem.ParentId = rs.GetStringForColumnIndex(2);
                    existingItem.IsDirectory = rs.GetBoolForColumnIndex(3);
                    existingItem.FileSize = rs.GetUInt64ForColumnIndex(4);
                    if (!rs.IsNullForColumnIndex(5)) {
                        existingItem.UtcFileLastModified = Dates.UtcDateWithTimeIntervalSinceReferenceDate(rs.GetDoubleForColumnIndex(5));
                    }
                    existingItem.StorageClass = rs.GetStringForColumnIndex(6);
                    existingItem.Checksum = rs.GetStringForColumnIndex(7);
                    error = new FError(ItemsDB.GetErrorDomain(), FErrorCode.ItemsDBItemExists, "item exists");
                    return false;
                }
            }
            
            // The argument order must match the column list in the INSERT below, where a slashed
            // copy of theDirectory fills slashed_directory.
            qargs = new List<object>();
            qargs.Add(path);
            qargs.Add(Strings.GetStringByAppendingTrailingSlash(theDirectory));
            qargs.Add(theItem.Name);
            qargs.Add(theItem.ItemId);
            qargs.Add(theItem.ParentId);
            // Booleans are stored as 1 or 0, which GetBoolForColumnIndex reads back.
            qargs.Add(theItem.IsDirectory ? 1 : 0);
            // SQLite integers are signed 64-bit, so the size is bound as long and read back with
            // GetUInt64ForColumnIndex.
            qargs.Add((long)theItem.FileSize);
            // refcount is not bound, so a new row starts at the default of 0.
            qargs.Add(Dates.TimeIntervalSinceReferenceDate(theItem.UtcFileLastModified));
            qargs.Add(theItem.StorageClass);
            qargs.Add(theItem.Checksum);
            if (!db.ExecuteUpdate("INSERT INTO items (path, slashed_directory, name, item_id, parent_id, is_directory, file_size, file_last_modified, storage_class, checksum) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", qargs)) {
                return false;
            }
            return true;
        }
        
        // Caller must start and commit or roll back the transaction.
        bool DeleteAndInsertItem(Item theItem, string theDirectory, ref FError error) {
            // Caller supplies the transaction. Deleting by full path first keeps the primary-key
            // insert from failing when the item already exists.
            string path = Strings.GetStringByAppendingPathComponent(theDirectory, theItem.Name);
            
            List<object> qargs = new List<object>();
            qargs.Add(path);
            if (!db.ExecuteUpdate("DELETE FROM items WHERE path = ?", qargs)) {
                error = new FError(SqliteConstants.ErrorDomain, db.LastErrorCode, "delete items: " + db.LastErrorMessage);
                return false;
            }
            
            qargs = new List<object>();
            qargs.Add(path);
            qargs.Add(Strings.GetStringByAppendingTrailingSlash(theDirectory));
            qargs.Add(theItem.Name);
            qargs.Add(theItem.ItemId);
            qargs.Add(theItem.ParentId);
            qargs.Add(theItem.IsDirectory ? 1 : 0);
            qargs.Add((long)theItem.FileSize);
            qargs.Add(Dates.TimeIntervalSinceReferenceDate(theItem.UtcFileLastModified));
            qargs.Add(theItem.StorageClass);
            qargs.Add(theItem.Checksum);
            if (!db.ExecuteUpdate("INSERT INTO items (path, slashed_directory, name, item_id, parent_id, is_directory, file_size, file_last_modified, storage_class, checksum) VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)", qargs)) {
                return false;
            }
            return true;
        }
        
        /// <summary>
        /// The return value reports whether the query itself succeeded, while isLoaded carries the
        /// answer. isLoaded is reset first, so it stays false on failure. COUNT(*) returns one row
        /// even when nothing matches, and a count of 0 means the directory is not loaded; the match
        /// is exact string equality.
        /// </summary>
        public bool CacheIsLoadedForDirectory(ref bool isLoaded, string theDirectory, ref FError error) {
            isLoaded = false;

            List<object> qargs = new List<object>();
            qargs.Add(theDirectory);
            using (HSResultSet rs = this.db.ExecuteQuery("SELECT COUNT(*) AS COUNT FROM loaded_directories WHERE path = ?", qargs)) {
                if (rs == null) {
                    error = new FError(SqliteConstants.ErrorDomain, this.db.LastErrorCode, "db select items: " + this.db.LastErrorMessage);
                    return false;
                }
                if (!rs.Next()) {
                    error = new FError(ItemsDB.GetErrorDomain(), FErrorCode.QueryNoRows, "db select: no row!");
                    return false;
                }
                int count = rs.GetIntForColumnIndex(0);
                isLoaded = (count > 0);
            }
            return true;
        }
        
        // Creates the items_schema table if needed and returns the current schema version.
        // Returns 0 if there was an error
        private int GetSchemaVersion() {
            // Errors here are only logged, so callers see 0, the same value as a genuine version
            // 0.
            if (!db.TableExists("items_schema")) {
                if (!db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS items_schema (version INTEGER NOT NULL PRIMARY KEY)")) {
                    log.Error("db create table: error=" + db.LastErrorMessage);
                    return 0;
                }
            }
            using (HSResultSet rs = db.ExecuteQuery("select version FROM items_schema", new List<object>())) {
                if (rs == null) {
                    log.Error("db select from items_schema: error=" + db.LastErrorMessage);
                    return 0;
                }
                // An empty table is seeded with version 0, giving SetSchemaVersion's UPDATE, which
                // has no WHERE clause, a row to change.
                if (!rs.Next()) {
                    if (!db.ExecuteUpdate("INSERT INTO items_schema (version) VALUES (0)")) {
                        log.Error("db insert into items_schema: error=" + db.LastErrorMessage);
                        return 0;
                    }
                    return 0;
                }
                // The version is read by column name, and the long is narrowed to int.
                return (int)rs.GetLongForColumn("version");
            }
        }
        
        // Sets the schema version to the supplied number
        private bool SetSchemaVersion(int theVersion, ref FError error) {
            // The old version is read only for the log line.
            int oldVersion = GetSchemaVersion();
            log.Debug("updating items schema version from " + oldVersion + " to " + theVersion);
            
            List<object> qargs = new List<object>();
            qargs.Add(theVersion);
            // With no WHERE clause every row is updated; GetSchemaVersion only ever inserts a
            // single row.
            if (!db.ExecuteUpdate("UPDATE items_schema SET version = ?", qargs)) {
                error = new FError(GetErrorDomain(), db.LastErrorCode, "update items_schema: " + db.LastErrorMessage);
                return false;
            }                

            return true;
        }
        
        // IDisposable
        public void Dispose() {
            // Resources are released here, so SuppressFinalize spares the object a finalizer run.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The finalizer passes false, so db is not touched from the finalizer thread.
        /// </summary>
        ~TargetItemsDB() {
            Dispose(false);
        }
        protected virtual void Dispose(bool disposing) {
            if (disposing) {
                // Setting db to null makes a repeated Dispose a no-op, but any later query method
                // would throw a NullReferenceException.
                if (db != null) {
                    db.Dispose();
                    db = null;
                }
            }
        }

        /// <summary>
        /// The logger is named after the declaring type.
        /// </summary>
        static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// targetUUID is used only by the version-4 migration to look up the target's type.
        /// </summary>
        string targetUUID;
        /// <summary>
        /// dbPath is kept so Destroy can delete the file after the connection is closed.
        /// </summary>
        string dbPath;
        HSDatabase db;
    }
}
