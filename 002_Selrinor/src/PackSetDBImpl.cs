/*
 * Keeps a per-pack-set SQLite cache that maps each object SHA1 to the pack holding it, with the
 * byte offset and length inside that pack, plus a table listing the known packs and their pack set
 * names. The private Init opens or creates the database file and runs table creation and schema
 * migration in a single transaction. After that, callers query and update through the one
 * HSDatabase connection until Dispose. The two writes, inserting a pack's index and deleting a
 * pack, each run their Do* helper inside their own transaction. Failures come back as a false or
 * null result with an FError.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor
{
	public class PackSetDBImpl : PackSetDB, IDisposable
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Returns null with error set if any step of Init fails. On success the caller owns the
		/// instance and should Dispose it to close the database.
		/// </summary>
		public static PackSetDBImpl NewPackSetDBImpl(string theTargetUUID, string theComputerUUID, string thePackSetName, ref FError error) {
			return new PackSetDBImpl().Init(theTargetUUID, theComputerUUID, thePackSetName, ref error);
		}
		/// <summary>
		/// The class's own checks use this domain: -1 for a null or empty SHA1 argument, -2 for a
		/// row that is not there. Database failures use SqliteConstants.ErrorDomain with the
		/// connection's last error code.
		/// </summary>
		public static string GetErrorDomain() {
			return "PackSetDBErrorDomain";
		}

		private string dbPath;
		/// <summary>
		/// Opened by Init and used directly by every query method with no null check, so calls only
		/// work between a successful factory call and Dispose.
		/// </summary>
		private HSDatabase hsdb;

		/// <summary>
		/// Private so that instances only come from NewPackSetDBImpl, which runs Init before
		/// handing one out.
		/// </summary>
		private PackSetDBImpl() {
		}
		private PackSetDBImpl Init(string theTargetUUID, string theComputerUUID, string thePackSetName, ref FError error) {
			// With target "t", computer "c" and pack set "n", the file is <library
			// path>/Cache/t/c/packsets/n.db; the parent directories are created next, before
			// opening.
			this.dbPath = UserLibrary.GetArqUserLibraryPath() + "/Cache/" + theTargetUUID + "/" + theComputerUUID + "/packsets/" + thePackSetName + ".db";
			if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(this.dbPath, ref error)) {
				return null;
			}
			this.hsdb = new HSDatabase(this.dbPath);
			if (!this.hsdb.Open(ref error)) {
				return null;
			}
			// Creating the tables and migrating run in one transaction, so a failure part way
			// rolls back and leaves the file's tables and version number as they were.
			if (!this.hsdb.BeginTransaction()) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "begin transaction: " + hsdb.LastErrorMessage);
				return null;
			}
			if (!this.DoInit(ref error)) {
				if (!this.hsdb.Rollback()) {
					log.Error("db rollback failed: " + this.hsdb.LastErrorCode + "; " + this.hsdb.LastErrorMessage);
				}
				return null;
			}
			if (!this.hsdb.Commit()) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "commit: " + hsdb.LastErrorMessage);
				return null;
			}
			return this;
		}
		/// <summary>
		/// Creates the two tables if they are missing, then steps the schema version forward one
		/// level at a time. The version is read again before each step, so one call can move a
		/// database through several steps.
		/// </summary>
		private bool DoInit(ref FError error) {
			if (!this.hsdb.ExecuteUpdate("CREATE TABLE IF NOT EXISTS packs (pack_sha1 TEXT NOT NULL PRIMARY KEY, pack_set_name TEXT NOT NULL)")) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "db create table: " + hsdb.LastErrorMessage);
				return false;
			}
			if (!this.hsdb.ExecuteUpdate("CREATE TABLE IF NOT EXISTS pack_index_entries (object_sha1 TEXT NOT NULL PRIMARY KEY, pack_sha1 TEXT NOT NULL, offset INTEGER NOT NULL, length INTEGER NOT NULL)")) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "db create table: " + hsdb.LastErrorMessage);
				return false;
			}
			// On a new file GetSchemaVersion returns 0. This step adds the pack_sha1 index and
			// sets version 1, and the next check then sees 1 and also runs.
			if (this.GetSchemaVersion() == 0) {
				if (!this.hsdb.ExecuteUpdate("CREATE INDEX pack_index_entries_pack_sha1 ON pack_index_entries (pack_sha1)")) {
					error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "create pack_index_entries_pack_sha1");
					return false;
				}
				if (!this.SetSchemaVersion(1, ref error)) {
					return false;
				}
			}
			// Moving from version 1 to 2 empties both tables, so a cache written under version 1
			// is dropped rather than kept.
			if (this.GetSchemaVersion() == 1) {
				if (!this.hsdb.ExecuteUpdate("DELETE FROM packs")
					|| !this.hsdb.ExecuteUpdate("DELETE FROM pack_index_entries")) {
					error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "db delete: " + hsdb.LastErrorMessage);
					return false;
				}
				if (!this.SetSchemaVersion(2, ref error)) {
					return false;
				}
			}
			return true;
		}

		public HashSet<PackId> GetPackIds(ref FError error) {
			// An empty packs table gives an empty set. Null comes back only when the query itself
			// fails.
			using (HSResultSet rs = this.hsdb.ExecuteQuery("SELECT * FROM packs", new List<object>())) {
				if (rs == null) {
					error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "db select * from packs: " + hsdb.LastErrorMessage);
					return null;
				}
				HashSet<PackId> packIds = new HashSet<PackId>();
				while (rs.Next()) {
					string packSetName = rs.GetStringForColumn("pack_set_name");
					string packSHA1 = rs.GetStringForColumn("pack_sha1");
					PackId packId = new PackId(packSetName, packSHA1);
					packIds.Add(packId);
				}
				return packIds;
			}
		}
		public PackId GetFirstPackIdWithPackSizeBelow(ulong theMaxSize, ref FError error) {
			// A pack's size is taken as the largest offset+length among its entries. For example,
			// entries (0,100) and (100,50) give 150. Packs come back smallest first, so only the
			// first row is checked.
			using (HSResultSet rs = this.hsdb.ExecuteQuery("SELECT MAX(offset+length) size, pack_sha1 FROM pack_index_entries GROUP BY pack_sha1 ORDER BY size", new List<object>())) {
				if (rs == null) {
					error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "db select * from packs: " + hsdb.LastErrorMessage);
					return null;
				}
				string packSHA1 = null;
				if (!rs.Next()) {
					error = new FError(PackSetDBImpl.GetErrorDomain(), -2, "no packs found with size below " + theMaxSize);
					return null;
				}
				packSHA1 = rs.GetStringForColumn("pack_sha1");
				// A size equal to theMaxSize passes. With the 150-byte pack above, a limit of 150
				// returns it, while a limit of 120 gives error -2.
				if ((ulong)rs.GetLongForColumn("size") > theMaxSize) {
					error = new FError(PackSetDBImpl.GetErrorDomain(), -2, "no packs found with size below " + theMaxSize);
					return null;
				}

				string packSetName = null;
				List<object> args = new List<object>();
				args.Add(packSHA1);
				// The pack set name is read from packs. A pack that has index entries but no packs
				// row gives error -2 here.
				using (HSResultSet rs2 = hsdb.ExecuteQuery("SELECT pack_set_name FROM packs WHERE pack_sha1 = ?", args)) {
					if (rs2 == null) {
						error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "db select pack_set_name from packs: " + hsdb.LastErrorMessage);
						return null;
					}
					if (!rs2.Next()) {
						error = new FError(PackSetDBImpl.GetErrorDomain(), -2, "pack_sha1 " + packSHA1 + " not found in packs table");
						return null;
					}
					packSetName = rs2.GetStringForColumn("pack_set_name");
				}
				return new PackId(packSetName, packSHA1);
			}
		}
		/// <summary>
		/// Only PackSHA1 is matched, not the pack set name. The return value reports whether the
		/// query ran, and contains reports whether the pack is present.
		/// </summary>
		public bool ContainsPackId(ref bool contains, PackId thePackId, ref FError error) {
			contains = false;
			List<object> args = new List<object>();
			args.Add(thePackId.PackSHA1);
			using (HSResultSet rs = this.hsdb.ExecuteQuery("SELECT * FROM packs WHERE pack_sha1 = ?", args)) {
				if (rs == null) {
					error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "db select from packs: " + hsdb.LastErrorMessage);
					return false;
				}
				// This calls Next on the result set, which finds a row only when the pack is
				// present.
				contains = rs.Next();
			}
			return true;
		}
		/// <summary>
		/// Wraps DoInsertPackIndexEntries in a transaction, so a pack's entries and its packs row
		/// are stored together or not at all.
		/// </summary>
		public bool InsertPackIndexEntries(PackId thePackId, List<PackIndexEntry> thePIEs, ref FError error) {
			if (!this.hsdb.BeginTransaction()) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "begin transaction in InsertPackIndexEntries failed: " + hsdb.LastErrorMessage);
				return false;
			}
			bool ret = this.DoInsertPackIndexEntries(thePackId, thePIEs, ref error);
			if (ret) {
				if (!hsdb.Commit()) {
					error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "commit in InsertPackIndexEntries failed: " + hsdb.LastErrorMessage);
					return false;
				}
			} else {
				// On failure the error set by DoInsertPackIndexEntries is kept, and the result of
				// the rollback is not checked.
				hsdb.Rollback();
			}
			return ret;
		}
		/// <summary>
		/// Replaces whatever is stored for the pack. Calling it twice with the same entries leaves
		/// one copy of each row.
		/// </summary>
		private bool DoInsertPackIndexEntries(PackId thePackId, List<PackIndexEntry> thePIEs, ref FError error) {
			List<object> args = new List<object>();

			args.Add(thePackId.PackSHA1);
			if (!hsdb.ExecuteUpdate("DELETE FROM packs WHERE pack_sha1 = ?", args)) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "delete from packs error: " + hsdb.LastErrorMessage);
				return false;
			}

			args.Clear();
			args.Add(thePackId.PackSHA1);
			if (!hsdb.ExecuteUpdate("DELETE FROM pack_index_entries WHERE pack_sha1 = ?", args)) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "delete from pack_index_entries error: " + hsdb.LastErrorMessage);
				return false;
			}

			// object_sha1 is the primary key, so an object already listed under another pack is
			// moved to this one. If thePIEs lists the same object twice, the later entry wins.
			foreach (PackIndexEntry pie in thePIEs) {
				args.Clear();
				args.Add(pie.ObjectSHA1);
				// remove the entry in case it's there from a previously interrupted pack
				if (!hsdb.ExecuteUpdate("DELETE FROM pack_index_entries WHERE object_sha1 = ?", args)) {
					error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "delete from pack_index_entries for object error: " + hsdb.LastErrorMessage);
					return false;
				}

				args.Clear();
				args.Add(pie.ObjectSHA1);
				args.Add(thePackId.PackSHA1);
				args.Add(pie.Offset);
				args.Add(pie.DataLength);
				if (!hsdb.ExecuteUpdate("INSERT INTO pack_index_entries (object_sha1, pack_sha1, offset, length) VALUES (?, ?, ?, ?)",
					args)) {
					error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "insert into pack_index_entries error: " + hsdb.LastErrorMessage);
					return false;
				}
			}
			args.Clear();
			args.Add(thePackId.PackSHA1);
			args.Add(thePackId.PackSetName);
			// The packs row goes in after all of its entries. Without it,
			// GetPackIndexEntryForSHA1's join would not find those entries.
			if (!hsdb.ExecuteUpdate("INSERT INTO packs (pack_sha1, pack_set_name) VALUES (?, ?)", args)) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "insert into pack_index_entries error: " + hsdb.LastErrorMessage);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same transaction wrapper as InsertPackIndexEntries, around DoDeletePackId.
		/// </summary>
		public bool DeletePackId(PackId thePackId, ref FError error) {
			if (!this.hsdb.BeginTransaction()) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "begin transaction in InsertPackIndexEntries failed: " + hsdb.LastErrorMessage);
				return false;
			}
			bool ret = this.DoDeletePackId(thePackId, ref error);
			if (ret) {
				if (!hsdb.Commit()) {
					error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "commit in InsertPackIndexEntries failed: " + hsdb.LastErrorMessage);
					return false;
				}
			} else {
				hsdb.Rollback();
			}
			return ret;
		}
		/// <summary>
		/// Removes the pack's index entries and then its packs row. Deleting a pack that is not
		/// stored still returns true.
		/// </summary>
		private bool DoDeletePackId(PackId thePackId, ref FError error) {
			List<object> args = new List<object>();
			args.Add(thePackId.PackSHA1);
			if (!hsdb.ExecuteUpdate("DELETE FROM pack_index_entries WHERE pack_sha1 = ?", args)) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "delete from packs error: " + hsdb.LastErrorMessage);
				return false;
			}
			args.Clear();
			args.Add(thePackId.PackSHA1);
			if (!hsdb.ExecuteUpdate("DELETE FROM packs WHERE pack_sha1 = ?", args)) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "delete from pack_index_entries error: " + hsdb.LastErrorMessage);
				return false;
			}
			return true;
		}

		/// <summary>
		/// A null or empty SHA1 is rejected with -1 before any query. An object with no entry gives
		/// -2.
		/// </summary>
		public PackIndexEntry GetPackIndexEntryForSHA1(string theSHA1, ref FError error) {
			if (theSHA1 == null) {
				error = new FError(PackSetDBImpl.GetErrorDomain(), -1, "packIndexEntryForSHA1: sha1 is null");
				return null;
			}
			if (theSHA1.Length == 0) {
				error = new FError(PackSetDBImpl.GetErrorDomain(), -1, "packIndexEntryForSHA1: invalid sha1 ''");
				return null;
			}
			List<object> args = new List<object>();
			args.Add(theSHA1);
			// The inner join skips entries whose pack has no packs row. pack_sha1 is selected
			// twice, but the join condition makes both values equal.
			using (HSResultSet rs = this.hsdb.ExecuteQuery("SELECT pie.object_sha1 object_sha1, pie.pack_sha1 pack_sha1, pie.offset offset, pie.length length, p.pack_sha1 pack_sha1, p.pack_set_name pack_set_name FROM pack_index_entries pie, packs p WHERE pie.pack_sha1 = p.pack_sha1 and pie.object_sha1 = ?", args)) {
				if (rs == null) {
					error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "db select pack index entry failed: " + hsdb.LastErrorMessage);
					return null;
				}
				if (!rs.Next()) {
					error = new FError(PackSetDBImpl.GetErrorDomain(), -2, "pack index entry not found for " + theSHA1);
					return null;
				}
				string objectSHA1 = rs.GetStringForColumn("object_sha1");
				ulong offset = rs.GetUInt64ForColumn("offset");
				ulong length = rs.GetUInt64ForColumn("length");
				string packSHA1 = rs.GetStringForColumn("pack_sha1");
				PackIndexEntry pie = new PackIndexEntry(new PackId(rs.GetStringForColumn("pack_set_name"), packSHA1), offset, length, objectSHA1);
				return pie;
			}
		}

		/// <summary>
		/// Creates packset_schema if needed and returns the stored version. It returns 0 for a
		/// table with no row and on every error, logging each error instead of reporting it.
		/// </summary>
		int GetSchemaVersion() {
			if (!this.hsdb.TableExists("packset_schema")
				&& !this.hsdb.ExecuteUpdate("CREATE TABLE IF NOT EXISTS packset_schema (version INTEGER NOT NULL PRIMARY KEY)")) {
				log.Error("db create table: error=" + this.hsdb.LastErrorMessage);
				return 0;
			}
			using (HSResultSet rs = this.hsdb.ExecuteQuery("select version FROM packset_schema", new List<object>())) {
				if (rs == null) {
					log.Error("db select from packset_schema: error=" + this.hsdb.LastErrorMessage);
					return 0;
				}
				try {
					if (!rs.Next()) {
						// Inserting the 0 row gives SetSchemaVersion's UPDATE a row to change.
						if (!this.hsdb.ExecuteUpdate("INSERT INTO packset_schema (version) VALUES (0)")) {
							log.Error("db insert into packset_schema: error=" + this.hsdb.LastErrorMessage);
							return 0;
						}
						return 0;
					}
					return (int)rs.GetLongForColumn("version");
				} catch (Exception e) {
					log.Error("error reading from packset_schema: " + e);
					return 0;
				}
			}
		}
		/// <summary>
		/// Calls GetSchemaVersion first, which also makes sure a version row exists. The UPDATE has
		/// no WHERE clause, so it sets every row in the table.
		/// </summary>
		bool SetSchemaVersion(int theVersion, ref FError error) {
			int curVer = this.GetSchemaVersion();
			log.Debug("updating packset_schema version from " + curVer + " to " + theVersion);
			List<object> args = new List<object>();
			args.Add(theVersion);
			if (!this.hsdb.ExecuteUpdate("UPDATE packset_schema SET version = ?", args)) {
				error = new FError(SqliteConstants.ErrorDomain, hsdb.LastErrorCode, "update packset_schema: " + hsdb.LastErrorMessage);
				return false;
			}
			return true;
		}

		#region IDisposable
		public void Dispose() {
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}
		/// <summary>
		/// Setting hsdb to null after disposing makes a second Dispose call do nothing.
		/// </summary>
		protected virtual void Dispose(bool disposing) {
			if (disposing) {
				if (this.hsdb != null) {
					this.hsdb.Dispose();
					this.hsdb = null;
				}
			}
		}
		#endregion
	}
}
