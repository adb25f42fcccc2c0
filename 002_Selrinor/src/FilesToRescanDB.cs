/*
 * Stores a set of file paths in a database file named per target UUID and name, in a table
 * paths(path, date_added). The constructor opens the file if it already exists. Otherwise the file
 * and table are created on the first AddPath, and the count method also opens the file lazily if
 * it appears later. Every public method locks on the instance, which keeps the one shared handle
 * in use by one thread at a time. Dispose closes that handle.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
    // Just name the file [uuid]_files_to_rescan.db in UserLibrary/Cache/[targetuuid], and if the file exists, you can use it.
    // You can call this from any thread.
    public class FilesToRescanDB : IDisposable
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string targetUUID;
        private string name;
        private string dbPath;
        private HSDatabase db;

        public FilesToRescanDB(string theTargetUUID, string theName)
        {
            this.targetUUID = theTargetUUID;
            this.name = theName;
            // For example, target "T1" and name "B2" give <library
            // path>/Cache/T1/B2_files_to_rescan.db.
            this.dbPath = UserLibrary.GetArqUserLibraryPath() + "/Cache/" + theTargetUUID + "/" + theName + "_files_to_rescan.db";
            if (FileManager.SharedFileManager.ItemExistsAtPath(this.dbPath))
            {
                // The handle made here is opened with Open, like the ones made in the count
                // and add methods.
                this.db = new HSDatabase(this.dbPath);
                FError error = null;
                // On an open failure db stays null. ContainsPath then returns false and AddPath
                // tries to open the file again.
                if (!this.db.Open(ref error))
                {
                    log.Error("open db: " + (error != null ? error.Description : this.dbPath));
                    this.db.Dispose();
                    this.db = null;
                }
            }
        }

        public string GetErrorDomain()
        {
            return "FilesToRescanDBErrorDomain";
        }

        /// <summary>
        /// Checks membership first because path is the primary key, so inserting a duplicate would
        /// fail. Insert failures are only logged.
        /// </summary>
        public void AddPath(string thePath)
        {
            lock (this)
            {
                if (!LockedContainsPath(thePath))
                {
                    FError error = null;
                    if (!LockedAddPath(thePath, ref error))
                    {
                        log.Error(error.Description);
                    }
                }
            }
        }

        public bool ContainsPath(string thePath)
        {
            lock (this)
            {
                return LockedContainsPath(thePath);
            }
        }

        public bool GetCountOfFilesToRescan(ref uint outCount, ref FError error)
        {
            lock (this)
            {
                return LockedGetCountOfFilesToRescan(ref outCount, ref error);
            }
        }

        #region IDisposable

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) has already released the handle, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && db != null)
            {
                this.db.Dispose();
                this.db = null;
            }
        }

        #endregion

        /// <summary>
        /// Returns false when there is no open db, the query fails, or the count is not exactly 1.
        /// Errors are logged, not returned.
        /// </summary>
        private bool LockedContainsPath(string thePath)
        {
            bool ret = false;
            if (this.db != null)
            {
                List<object> parameters = new List<object>();
                parameters.Add(thePath);
                HSResultSet rs = this.db.ExecuteQuery("SELECT count(*) from paths WHERE path = ?", parameters);
                if (rs == null)
                {
                    log.Error("db select: " + this.db.LastErrorMessage);
                }
                else if (!rs.Next())
                {
                    log.Error("select count: row not found");
                }
                else
                {
                    // In a table created by this class, path is the primary key, so the count can
                    // only be 0 or 1.
                    ret = rs.GetIntForColumnIndex(0) == 1;
                }
            }
            return ret;
        }

        private bool LockedGetCountOfFilesToRescan(ref uint outCount, ref FError error)
        {
            outCount = 0;
            // A missing file gives a count of 0 and a true return. A file that appeared after
            // construction is opened here and kept open.
            if (FileManager.SharedFileManager.ItemExistsAtPath(this.dbPath))
            {
                if (this.db == null)
                {
                    this.db = new HSDatabase(this.dbPath);
                    if (!this.db.Open(ref error))
                    {
                        this.db.Dispose();
                        this.db = null;
                        return false;
                    }
                }
                HSResultSet rs = this.db.ExecuteQuery("SELECT count(*) FROM paths", new List<object>());
                if (rs == null)
                {
                    log.Error("db select: " + this.db.LastErrorMessage);
                    // A failed query is only logged. The method still returns true, with the count
                    // left at 0.
                    return true;
                }
                // count(*) always produces one row, so the result of Next is not checked.
                rs.Next();
                outCount = (uint)rs.GetIntForColumnIndex(0);
            }
            return true;
        }

        private bool LockedAddPath(string thePath, ref FError error)
        {
            if (this.db == null)
            {
                // Make sure parent paths exist.
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(this.dbPath, ref error))
                {
                    return false;
                }
                this.db = new HSDatabase(this.dbPath);
                if (!this.db.Open(ref error))
                {
                    this.db.Dispose();
                    this.db = null;
                    return false;
                }
                // The table is created only when AddPath opens the file itself. A file opened by
                // the constructor or the count method is expected to contain it already.
                if (!this.db.ExecuteUpdate("CREATE TABLE IF NOT EXISTS paths (path TEXT NOT NULL PRIMARY KEY, date_added REAL NOT NULL)"))
                {
                    error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "create table paths: " + db.LastErrorMessage);
                    this.db.Dispose();
                    this.db = null;
                    return false;
                }
            }

            // Insert the path into the existing DB.
            List<object> parameters = new List<object>();
            parameters.Add(thePath);
            // date_added holds the Dates.TimeIntervalSinceReferenceDate value for the current UTC
            // time.
            parameters.Add(Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow));
            if (!this.db.ExecuteUpdate("INSERT INTO paths (path, date_added) VALUES (?, ?)", parameters))
            {
                error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "insert into paths: " + db.LastErrorMessage);
                return false;
            }

            return true;
        }
    }
}
