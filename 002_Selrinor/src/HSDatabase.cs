/*
 * Wraps one SQLite connection to a file path. Open must succeed before any statement runs; after
 * that, queries and updates take SQL with "?" placeholders plus a list of values bound in order.
 * Statement failures are not thrown: they return false or null and leave a code and message in
 * LastErrorCode and LastErrorMessage, while Open reports through an FError. Transactions are plain
 * SQL run through ExecuteUpdate, and Dispose closes the connection and clears SQLite's connection
 * pools.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using log4net;
using System.Reflection;

namespace Selrinor
{
    public class HSDatabase: IDisposable
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string dbPath;
        private SQLiteConnection dbConnection;
        /// <summary>
        /// These fields are written only on failure, so after a later success they still describe
        /// the last failure.
        /// </summary>
        private int lastErrorCode;
        private string lastErrorMessage;

        public HSDatabase (string theDBPath)
        {
            dbPath = theDBPath;
        }
        
        public string GetErrorDomain ()
        {
            return "HSDatabaseErrorDomain";
        }
        
        public int LastErrorCode {
            get {
                return lastErrorCode;
            }
        }
        
        public string LastErrorMessage {
            get {
                return lastErrorMessage;
            }
        }
        
        public bool Open (ref FError error)
        {
            // If Strings.GetWindowsPath returns null, Open fails with whatever error it set, and
            // no connection is made.
            string path = Strings.GetWindowsPath (dbPath, ref error);
            if (path == null) {
                return false;
            }
            try {
                dbConnection = new SQLiteConnection ("Data Source=" + path + ";Version=3;");
                dbConnection.Open ();
            } catch (Exception e) {
                log.Debug ("exception in HSDatabase.Open: " + e.Message + "; " + e.StackTrace);
                error = new FError (GetErrorDomain (), -1, e.Message);
                return false;
            }
            
            return true;
        }

        public bool TableExists (string theTableName)
        {
            List<Object> args = new List<Object> ();
            // Both sides are lowercased, so "Items" finds a table created as "ITEMS". A null name
            // is bound as NULL, and the comparison then matches no row.
            args.Add (theTableName == null ? null : theTableName.ToLower ());
            using (HSResultSet rs = ExecuteQuery ("select [sql] from sqlite_master where [type] = 'table' and lower(name) = ?", args)) {
                if (rs == null) {
                    return false;
                }
                // True when at least one row exists; a failed query also reads as false.
                return rs.Next ();
            }
        }
        
        public bool ColumnExistsInTable (string theColumnName, string theTableName)
        {
            theColumnName = theColumnName.ToLower ();
            theTableName = theTableName.ToLower ();
            // The table name is written into the SQL text with each single quote doubled, so o'x
            // becomes 'o''x'. Both names must be non-null, because they are lowercased outside any
            // try.
            using (HSResultSet rs = ExecuteQuery ("pragma table_info('" + theTableName.Replace ("'", "''") + "')", new List<Object> ())) {
                if (rs == null) {
                    return false;
                }
                while (rs.Next ()) {
                    string colName = rs.GetStringForColumn ("name");
                    if (colName != null && colName.ToLower ().Equals (theColumnName)) {
                        return true;
                    }
                }
            }
            return false;
        }

        public bool ExecuteUpdate (string sql)
        {
            return ExecuteUpdate (sql, new List<Object> ());
        }
        
        public bool ExecuteUpdate (string sql, List<Object> args)
        {
            try {
                // If Open was never called or failed, dbConnection is null; the exception thrown
                // here is caught by the generic catch and recorded as code -1.
                using (SQLiteCommand cmd = dbConnection.CreateCommand ()) {
                    cmd.CommandText = sql;
                    if (!AddArgsToCommand (args, cmd)) {
                        return false;
                    }
                    cmd.ExecuteNonQuery ();
                    return true;
                }
            } catch (SQLiteException e) {
                log.Error ("SQLite exception executing '" + sql + "': " + e.ToString ());
                log.Debug ("exception in ExecuteUpdate: " + e.Message + "; " + e.StackTrace);
                // SQLite errors keep their own ErrorCode; any other exception is recorded as -1.
                lastErrorCode = e.ErrorCode;
                lastErrorMessage = e.Message;
                return false;
            } catch (Exception e) {
                log.Error ("exception executing '" + sql + "': " + e.ToString ());
                log.Debug ("exception in ExecuteUpdate: " + e.Message + "; " + e.StackTrace);
                lastErrorCode = -1;
                lastErrorMessage = e.Message;
                return false;
            }
        }
        
        public HSResultSet ExecuteQuery (string sql, List<Object> args)
        {
            try {
                using (SQLiteCommand cmd = dbConnection.CreateCommand ()) {
                    cmd.CommandText = sql;
                    if (!AddArgsToCommand (args, cmd)) {
                        return null;
                    }
                    // The command is disposed when this block exits. The returned HSResultSet
                    // holds the reader, and the caller must dispose it.
                    return new HSResultSet (cmd.ExecuteReader ());
                }
            } catch (SQLiteException e) {
                log.Error ("SQLite exception executing '" + sql + "': " + e.ToString ());
                log.Debug ("exception in ExecuteQuery: " + e.Message + "; " + e.StackTrace);
                lastErrorCode = e.ErrorCode;
                lastErrorMessage = e.Message;
                return null;
            } catch (Exception e) {
                log.Error ("exception executing '" + sql + "': " + e.ToString ());
                log.Debug ("exception in ExecuteQuery: " + e.Message + "; " + e.StackTrace);
                lastErrorCode = -1;
                lastErrorMessage = e.Message;
                return null;
            }
        }
        
        public bool BeginTransaction ()
        {
            // EXCLUSIVE makes SQLite take its locks when the transaction begins rather than at the
            // first write. Each successful call needs a later Commit or Rollback.
            return ExecuteUpdate ("BEGIN EXCLUSIVE TRANSACTION");
        }
        
        public bool Commit ()
        {
            return ExecuteUpdate ("COMMIT TRANSACTION");
        }
        
        public bool Rollback ()
        {
            return ExecuteUpdate ("ROLLBACK TRANSACTION");
        }
        
        
        // Private methods
        
        private bool AddArgsToCommand (List<Object> args, SQLiteCommand cmd)
        {
            // Each value becomes one positional parameter in list order, so the list must match
            // the "?" placeholders one for one.
            foreach (Object arg in args) {
                SQLiteParameter param = null;
                if (arg is DateTime) {
                    param = new SQLiteParameter (DbType.DateTime, arg);
                } else if (arg is Int16) {
                    param = new SQLiteParameter (DbType.Int16, arg);
                } else if (arg is Int32) {
                    param = new SQLiteParameter (DbType.Int32, arg);
                } else if (arg is Int64) {
                    param = new SQLiteParameter (DbType.Int64, arg);
                } else if (arg is UInt64) {
                    param = new SQLiteParameter (DbType.UInt64, arg);
                } else if (arg is bool) {
                    param = new SQLiteParameter (DbType.Boolean, arg);
                } else if (arg is string) {
                    param = new SQLiteParameter (DbType.String, arg);
                } else if (arg is double) {
                    param = new SQLiteParameter (DbType.Double, arg);
                } else if (arg == null) {
                    // Null gets a parameter with no DbType and a null value, which binds SQL NULL.
                    param = new SQLiteParameter ();
                    param.Value = null;
                } else {
                    // Any other type, such as float or decimal, stops binding and records code -1,
                    // and the caller returns without executing.
                    lastErrorCode = -1;
                    lastErrorMessage = "Unexpected argument";
                    return false;
                }
                cmd.Parameters.Add (param);
            }
            return true;
        }



        #region IDisposable implementation

        public void Dispose ()
        {
            Dispose (true);
            GC.SuppressFinalize (this);
        }

        #endregion

        ~HSDatabase ()
        {
            Dispose (false);
        }

        protected virtual void Dispose (bool disposing)
        {
            // The finalizer passes false and releases nothing; only an explicit Dispose closes the
            // connection.
            if (disposing) {
                // Get rid of managed resources...
                if (dbConnection != null) {
                    dbConnection.Dispose ();
                    dbConnection = null;
                    // ClearAllPools acts on every pooled SQLite connection in the process, not
                    // just this one.
                    SQLiteConnection.ClearAllPools ();
                }
            }
        }                
    }
}
