/*
 * Keeps three per-target timestamp maps (last backup finish, last enforce, last validate) in
 * memory and mirrors them to one binary file under the user library folder. The constructor loads
 * the file once. Every setter updates its map and then rewrites the whole file through an
 * in-memory buffer and an atomic write. The file holds a leading reserved count, then three
 * count-prefixed sections of target UUID and date pairs, in the fixed order backup finish,
 * enforce, validate. Reading must follow that same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using log4net;
using System.Reflection;

namespace Selrinor {
    public class Lasts {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Set once in the constructor to lastsV3.dat in the user library folder. Both reading and
        /// rewriting use it.
        /// </summary>
        private string datPath;
        private Dictionary<string, DateTime> lastBackupFinishDates = new Dictionary<string, DateTime>();
        private Dictionary<string, DateTime> lastEnforceDates = new Dictionary<string, DateTime>();
        private Dictionary<string, DateTime> lastValidateDates = new Dictionary<string, DateTime>();
        
        /// <summary>
        /// Construction never fails: read errors are logged and handled below, and the object is
        /// usable with whatever ReadDatFile managed to load.
        /// </summary>
        public Lasts() {
            this.datPath = UserLibrary.GetArqUserLibraryPath() + "/lastsV3.dat";
            FError error = null;
            if (!this.ReadDatFile(ref error)) {
                // Only an error whose code is not -2 is treated as a broken file. It is logged and
                // the file is deleted so the next rewrite starts fresh. A -2 error is passed over
                // silently.
                if (error.Code != -2) {
                    log.Error("error reading " + this.datPath + ": " + error);
                    log.Error("deleting dat file");
                    if (!FileManager.SharedFileManager.RemoveItemAtPath(this.datPath, ref error)) {
                        log.Error("failed to delete broken dat file: " + error);
                    }
                }
            }
        }
        
        public bool ContainsLastBackupFinishDateForTargetUUID(string theTargetUUID) {
            return this.lastBackupFinishDates.ContainsKey(theTargetUUID);
        }
        /// <summary>
        /// Each setter persists at once, so one call costs a full file rewrite. Storing the same
        /// UUID again overwrites the earlier date rather than adding an entry.
        /// </summary>
        public void SetLastBackupFinishDateUtcForTargetUUID(string theTargetUUID, DateTime theDate) {
            this.lastBackupFinishDates[theTargetUUID] = theDate;
            this.RewriteDatFile();
        }
        public DateTime GetLastBackupFinishDateUtcForTargetUUID(string theTargetUUID) {
            if (this.lastBackupFinishDates.ContainsKey(theTargetUUID)) {
                return this.lastBackupFinishDates[theTargetUUID];
            }
            // An unknown target gets DateTime.MinValue converted to UTC as a sentinel that
            // compares earlier than any real date. Use the Contains methods to tell it apart from
            // a stored date.
            return DateTime.MinValue.ToUniversalTime();
        }

        public bool ContainsLastEnforceDateForTargetUUID(string theTargetUUID) {
            return this.lastEnforceDates.ContainsKey(theTargetUUID);
        }
        public void SetLastEnforceDateUtcForTargetUUID(string theTargetUUID, DateTime theDate) {
            this.lastEnforceDates[theTargetUUID] = theDate;
            this.RewriteDatFile();
        }
        public DateTime GetLastEnforceDateUtcForTargetUUID(string theTargetUUID) {
            if (this.lastEnforceDates.ContainsKey(theTargetUUID)) {
                return this.lastEnforceDates[theTargetUUID];
            }
            return DateTime.MinValue.ToUniversalTime();
        }
        
        public bool ContainsLastValidateDateForTargetUUID(string theTargetUUID) {
            return this.lastValidateDates.ContainsKey(theTargetUUID);
        }
        public void SetLastValidateDateUtcForTargetUUID(string theTargetUUID, DateTime theDate) {
            this.lastValidateDates[theTargetUUID] = theDate;
            this.RewriteDatFile();
        }
        public DateTime GetLastValidateDateUtcForTargetUUID(string theTargetUUID) {
            // Unlike the other two getters, a missing validate date is created as the current UTC
            // time and written to disk. The first call for a target therefore starts its clock
            // instead of returning a sentinel.
            if (!this.lastValidateDates.ContainsKey(theTargetUUID)) {
                this.SetLastValidateDateUtcForTargetUUID(theTargetUUID, DateTime.UtcNow);
            }
            return this.lastValidateDates[theTargetUUID];
        }
        private void RewriteDatFile() {
            // A fresh buffer is used for each rewrite. Failures are only logged, so setters never
            // report that the file was not updated.
            using (MemoryStream ms = new MemoryStream()) {
                FError error = null;
                if (!this.RewriteDatFile(ms, ref error)) {
                    log.Error("failed to rewrite dat file: " + error);
                }
            }
        }
        /// <summary>
        /// Serialises all three maps in the order ReadDatFile expects, then writes the bytes
        /// through the temp directory. Example: one backup finish date for target A and no other
        /// entries gives UInt64 0, UInt64 1, A, date, UInt64 0, UInt64 0.
        /// </summary>
        private bool RewriteDatFile(MemoryStream stream, ref FError error) {
            stream.SetLength(0);
            
            // Writing 0 here makes the reader's skip loop run zero times.
            if (!IntegerIO.WriteUInt64(0, stream, ref error)) {		// reserved == 0 for file version V3
                return false;
            }
            
            if (!IntegerIO.WriteUInt64((ulong)this.lastBackupFinishDates.Count, stream, ref error)) {
                return false;
            }
            foreach (string targetUUID in this.lastBackupFinishDates.Keys) {
                if (!StringIO.Write(targetUUID, stream, ref error)) {
                    return false;
                }
                if (!DateIO.Write(this.lastBackupFinishDates[targetUUID], stream, ref error)) {
                    return false;
                }
            }
            
            if (!IntegerIO.WriteUInt64((ulong)this.lastEnforceDates.Count, stream, ref error)) {
                return false;
            }
            foreach (string targetUUID in this.lastEnforceDates.Keys) {
                if (!StringIO.Write(targetUUID, stream, ref error)) {
                    return false;
                }
                if (!DateIO.Write(this.lastEnforceDates[targetUUID], stream, ref error)) {
                    return false;
                }
            }
            
            if (!IntegerIO.WriteUInt64((ulong)this.lastValidateDates.Count, stream, ref error)) {
                return false;
            }
            foreach (string targetUUID in this.lastValidateDates.Keys) {
                if (!StringIO.Write(targetUUID, stream, ref error)) {
                    return false;
                }
                if (!DateIO.Write(this.lastValidateDates[targetUUID], stream, ref error)) {
                    return false;
                }
            }
            
            // The parent folder is created first because the library folder may not exist yet. The
            // atomic write then places bytes 0 through stream.Length at datPath.
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(this.datPath, ref error)
                    || !FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), stream, 0, stream.Length, this.datPath, ref error)) {
                log.Error("error writing " + this.datPath + ": " + error);
                return false;
            }
            return true;
        }
        private bool ReadDatFile(ref FError error) {
            // Cleared first so that a reload never mixes old entries with the file's contents.
            this.lastBackupFinishDates.Clear();
            this.lastEnforceDates.Clear();
            this.lastValidateDates.Clear();
            
            using (MemoryStream ms = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(this.datPath, ms, ref error)) {
                    return false;
                }
                ms.Position = 0;
                ulong reserved = 0;
                // The leading value is read as a count of string/date pairs that are parsed and
                // discarded. Files written by RewriteDatFile hold 0 here, so nothing is skipped.
                if (!IntegerIO.ReadUInt64(ref reserved, ms, ref error)) {
                    return false;
                }
                for (ulong i = 0; i < reserved; i++) {
                    string targetUUID = null;
                    DateTime? datetime = null;
                    if (!StringIO.Read(ref targetUUID, ms, ref error) || !DateIO.Read(ref datetime, ms, ref error)) {
                        return false;
                    }
                }
                
                ulong count;
                
                count = 0;
                if (!IntegerIO.ReadUInt64(ref count, ms, ref error)) {
                    return false;
                }
                for (ulong i = 0; i < count; i++) {
                    string targetUUID = null;
                    DateTime? datetime = null;
                    if (!StringIO.Read(ref targetUUID, ms, ref error) || !DateIO.Read(ref datetime, ms, ref error)) {
                        return false;
                    }
                    // The cast relies on DateIO.Read having filled the nullable when it returned
                    // true. A repeated UUID within one section overwrites the earlier entry.
                    this.lastBackupFinishDates[targetUUID] = (DateTime)datetime;
                }
                
                count = 0;
                if (!IntegerIO.ReadUInt64(ref count, ms, ref error)) {
                    return false;
                }
                for (ulong i = 0; i < count; i++) {
                    string targetUUID = null;
                    DateTime? datetime = null;
                    if (!StringIO.Read(ref targetUUID, ms, ref error) || !DateIO.Read(ref datetime, ms, ref error)) {
                        return false;
                    }
                    this.lastEnforceDates[targetUUID] = (DateTime)datetime;
                }
                
                count = 0;
                if (!IntegerIO.ReadUInt64(ref count, ms, ref error)) {
                    return false;
                }
                for (ulong i = 0; i < count; i++) {
                    string targetUUID = null;
                    DateTime? datetime = null;
                    if (!StringIO.Read(ref targetUUID, ms, ref error) || !DateIO.Read(ref datetime, ms, ref error)) {
                        return false;
                    }
                    this.lastValidateDates[targetUUID] = (DateTime)datetime;
                }
                return true;
            }
        }
    }
}
