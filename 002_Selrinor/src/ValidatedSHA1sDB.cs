/*
 * Keeps, per target UUID, a small database file mapping SHA-1 strings to the time each was last
 * validated, stored as a time interval since a reference date. Opening it creates the table if
 * needed. While a separate schema table reports version 0, it drops the table and recreates it
 * with a REAL date column before recording version 1. The public get and set methods log failures
 * instead of returning them, and the get falls back to a DateTime.MinValue-based sentinel.
 */
namespace Selrinor
{
    using System;
    using System.Collections.Generic;
    using log4net;
    using System.Reflection;
    
    public class ValidatedSHA1sDB : IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The cache path is built from the user library path and the target UUID, so each target
        /// gets its own file.
        /// </summary>
        private string dbPath;
        private HSDatabase db;

        public static ValidatedSHA1sDB NewValidatedSHA1sDB(string theTargetUUID, ref FError error)
        {
            return new ValidatedSHA1sDB().Init(theTargetUUID, ref error);
        }
        private ValidatedSHA1sDB()
        {
        }

        public static string GetErrorDomain()
        {
            return "ValidatedSHA1sDBErrorDomain";
        }

        private ValidatedSHA1sDB Init(string theTargetUUID, ref FError error)
        {
            // For example, target UUID T yields the library path followed by
            // /Cache/T/validated_sha1s.db.
            this.dbPath = UserLibrary.GetArqUserLibraryPath() + "/Cache/" + theTargetUUID + "/validated_sha1s.db";
            this.db = this.InitDB(ref error);
            // Returns null when the database cannot be opened or prepared, with error set by
            // InitDB.
            if (db == null) {
                return null;
            }
            return this;
        }

        private HSDatabase InitDB(ref FError error)
        {
            HSDatabase theDB = new HSDatabase(this.dbPath);
            if (!theDB.Open(ref error)) {
                return null;
            }
            // On a new file this creates the table with a DATETIME column. The schema check below
            // then finds version 0, drops the table and recreates it with a REAL column, ending at
            // version 1. An existing version-1 database skips the migration.
            if (!theDB.ExecuteUpdate("CREATE TABLE IF NOT EXISTS validated_sha1s (sha1 TEXT NOT NULL PRIMARY KEY, date_validated DATETIME NOT NULL)")) {
                error = new FError(ItemsDB.GetErrorDomain(), theDB.LastErrorCode, "db create table: " + theDB.LastErrorMessage);
                return null;
            }
            // GetSchemaVersion also returns 0 when it fails to read or create the schema table, so
            // such failures lead into this drop-and-recreate path too, discarding stored dates.
            if (GetSchemaVersion(theDB) == 0) {
                if (!theDB.ExecuteUpdate("DROP TABLE validated_sha1s")) {
                    error = new FError(ItemsDB.GetErrorDomain(), theDB.LastErrorCode, "db drop table: " + theDB.LastErrorMessage);
                    return null;
                }
                if (!theDB.ExecuteUpdate("CREATE TABLE IF NOT EXISTS validated_sha1s (sha1 TEXT NOT NULL PRIMARY KEY, date_validated REAL NOT NULL)")) {
                    error = new FError(ItemsDB.GetErrorDomain(), theDB.LastErrorCode, "db create table: " + theDB.LastErrorMessage);
                    return null;
                }
                if (!SetSchemaVersion(theDB, 1, ref error)) {
                    return null;
                }
            }
            return theDB;
        }
        public DateTime GetLastValidatedDateForSHA1(string theSHA1)
        {
            // The sentinel stands for both a missing row and a read error, so callers cannot tell
            // them apart.
            DateTime outDateTime = DateTime.MinValue.ToUniversalTime();
            FError err = null;
            if (!GetLastValidatedDateForSHA1(theSHA1, ref outDateTime, ref err)) {
                log.Error("error reading last validated date: " + err);
                outDateTime = DateTime.MinValue.ToUniversalTime();
            }
            return outDateTime;
        }
        /// <summary>
        /// No row means never validated and still returns true, while a failed query returns false
        /// with error set. A stored value is converted back through
        /// Dates.UtcDateWithTimeIntervalSinceReferenceDate.
        /// </summary>
        private bool GetLastValidatedDateForSHA1(string theSHA1, ref DateTime outDateTime, ref FError error)
        {
            List<object> values = new List<object>();
            values.Add(theSHA1);
            using (HSResultSet rs = this.db.ExecuteQuery("SELECT date_validated FROM validated_sha1s WHERE sha1 = ?", values)) {
                if (rs == null) {
                    error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "db select: " + db.LastErrorMessage);
                    return false;
                }
                if (!rs.Next()) {
                    outDateTime = DateTime.MinValue.ToUniversalTime();
                } else {
                    outDateTime = Dates.UtcDateWithTimeIntervalSinceReferenceDate(rs.GetDoubleForColumnIndex(0));
                }
            }
            return true;
        }
        public void SetLastValidatedDateForSHA1(DateTime theUTCDate, string theSHA1)
        {
            FError err = null;
            if (!SetLastValidatedDateForSHA1(theUTCDate, theSHA1, ref err)) {
                log.Error("error saving last validated date: " + err);
            }
        }
        /// <summary>
        /// Checks whether the SHA-1 already has a row, then issues an UPDATE or an INSERT
        /// accordingly, keeping one row per SHA-1 as the primary key requires.
        /// </summary>
        private bool SetLastValidatedDateForSHA1(DateTime theUTCDate, string theSHA1, ref FError error)
        {
            List<object> values = new List<object>();
            values.Add(theSHA1);
            bool exists = false;
            using (HSResultSet rs = this.db.ExecuteQuery("SELECT date_validated FROM validated_sha1s WHERE sha1 = ?", values)) {
                if (rs == null) {
                    error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "db select: " + db.LastErrorMessage);
                    return false;
                }
                exists = rs.Next();
            }
            // Both statements take the date first and the SHA-1 second, so the same reused list
            // fits either one.
            values.Clear();
            values.Add(Dates.TimeIntervalSinceReferenceDate(theUTCDate));
            values.Add(theSHA1);
            if (exists) {
                if (!this.db.ExecuteUpdate("UPDATE validated_sha1s SET date_validated = ? WHERE sha1 = ?", values)) {
                    error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "db update: " + db.LastErrorMessage);
                    return false;
                }
            } else {
                if (!this.db.ExecuteUpdate("INSERT INTO validated_sha1s (date_validated, sha1) VALUES (?, ?)", values)) {
                    error = new FError(ItemsDB.GetErrorDomain(), db.LastErrorCode, "db insert: " + db.LastErrorMessage);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Creates the schema table and inserts a version-0 row when either is missing, then
        /// returns the stored version. Every failure is logged and reported as 0.
        /// </summary>
        private static int GetSchemaVersion(HSDatabase theDB)
        {
            if (!theDB.TableExists("validated_sha1s_schema")) {
                if (!theDB.ExecuteUpdate("CREATE TABLE validated_sha1s_schema (version INTEGER NOT NULL PRIMARY KEY)")) {
                    log.Error("db create table: error=" + theDB.LastErrorMessage);
                    return 0;
                }
            }
            using (HSResultSet rs = theDB.ExecuteQuery("select version FROM validated_sha1s_schema", new List<object>())) {
                if (rs == null) {
                    log.Error("db select from validated_sha1s_schema: error=" + theDB.LastErrorMessage);
                    return 0;
                }
                if (!rs.Next()) {
                    if (!theDB.ExecuteUpdate("INSERT INTO validated_sha1s_schema (version) VALUES (0)")) {
                        log.Error("db insert into validated_sha1s_schema: error=" + theDB.LastErrorMessage);
                        return 0;
                    }
                    return 0;
                }
                return (int)rs.GetLongForColumn("version");
            }
        }
        /// <summary>
        /// Calls GetSchemaVersion first, which also ensures the schema row exists, so the UPDATE
        /// without a WHERE clause has exactly that one row to change.
        /// </summary>
        private static bool SetSchemaVersion(HSDatabase theDB, int theVersion, ref FError error)
        {
            int oldVersion = GetSchemaVersion(theDB);
            log.Debug("updating validated_sha1s_schema version from " + oldVersion + " to " + theVersion);
            List<object> values = new List<object>();
            values.Add(theVersion);
            if (!theDB.ExecuteUpdate("UPDATE validated_sha1s_schema SET version = ?", values)) {
                error = new FError(ValidatedSHA1sDB.GetErrorDomain(), theDB.LastErrorCode, "update validated_sha1s_schema: " + theDB.LastErrorMessage);
                return false;
            }
            return true;
        }

        // IDisposable
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// The finalizer passes false, and Dispose(bool) releases the database only when disposing
        /// is true, so the handle is closed only by an explicit Dispose.
        /// </summary>
        ~ValidatedSHA1sDB()
        {
            Dispose(false);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing) {
                // dispose managed state (managed objects).
                if (db != null) {
                    db.Dispose();
                    db = null;
                }
            }
        }
    }
}
