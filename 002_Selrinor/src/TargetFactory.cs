/*
 * Keeps a process-wide, UUID-sorted list of backup targets read from the property-list files in
 * the targets directory, and tells registered listeners when targets are added, changed or
 * removed. The constructor starts a FileSystemWatcher on that directory and then loads the list
 * once. After that, every create, change, delete or rename event runs the same full reload through
 * the shared instance. Saving and deleting only change files and never touch the cached list, so
 * the reload triggered by the watcher is what brings the list up to date. syncLock guards both the
 * listener set and the cached list, and listeners are called on copies taken under the lock but
 * invoked outside it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using IFileSystemWatcher = System.IO.FileSystemWatcher;
using System.Threading;

namespace Selrinor {

    public class TargetFactory {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// The single instance is made by the static initializer below. The constructor has no
        /// access modifier and so is private, which means callers and the watcher callback all
        /// reach the factory through this property.
        /// </summary>
        public static TargetFactory SharedTargetFactory {
            get { return theSharedTargetFactory; }
        }
        static TargetFactory theSharedTargetFactory = new TargetFactory();

        /// <summary>
        /// Used as the domain of the errors raised when a target file is missing its type or has an
        /// unknown type.
        /// </summary>
        private const string ERROR_DOMAIN = "TargetFactoryErrorDomain";

        /// <summary>
        /// A HashSet, so adding the same listener twice registers it once, and removing a listener
        /// that was never added does nothing.
        /// </summary>
        private HashSet<TargetFactoryChangeListener> changeListeners;
        /// <summary>
        /// Holds the result of the last successful reload, sorted by UUID. Only TargetFilesChanged
        /// changes it, always under syncLock, and it refills the same List object in place.
        /// </summary>
        private List<Target> sortedTargets = new List<Target>();
        private IFileSystemWatcher watcher;
        private readonly object syncLock = new object();
        // constructors

        TargetFactory() {
            // The set must exist before the initial TargetFilesChanged call below, because that
            // reload copies it.
            this.changeListeners = new HashSet<TargetFactoryChangeListener>();
            // Starting the watcher first also creates the targets directory if it is missing,
            // before the initial load reads it.
            this.monitorForChanges();
            // No listener can be registered yet, so this first load only fills sortedTargets; the
            // diff finds no old targets and reports nothing as added to anyone.
            TargetFilesChanged();
        }

        #region info

        public string GetErrorDomain() {
            return ERROR_DOMAIN;
        }

        #endregion

        #region listeners

        public void AddListener(TargetFactoryChangeListener listener) {
            lock (this.syncLock) {
                this.changeListeners.Add(listener);
            }
        }
        public void RemoveListener(TargetFactoryChangeListener listener) {
            lock (this.syncLock) {
                this.changeListeners.Remove(listener);
            }
        }
        #endregion

        #region info

        /// <summary>
        /// Re-sends the cached list without reading the disk. The listeners and the list are copied
        /// under the lock and the callbacks run outside it, so a listener that adds or removes
        /// listeners does not change the set being enumerated.
        /// </summary>
        public void RefreshTargetList() {
            log.Debug("refreshing target list");
            HashSet<TargetFactoryChangeListener> listenersCopy = new HashSet<TargetFactoryChangeListener>();
            List<Target> sortedTargetsCopy;
            lock (this.syncLock) {
                foreach (TargetFactoryChangeListener listener in this.changeListeners) {
                    listenersCopy.Add(listener);
                }
                sortedTargetsCopy = new List<Target>(sortedTargets);
            }
            foreach (TargetFactoryChangeListener listener in listenersCopy) {
                listener.TargetFactoryTargetListWasRefreshed(sortedTargetsCopy);
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so a refill by TargetFilesChanged cannot change it
        /// while a caller iterates.
        /// </summary>
        public List<Target> GetSortedTargets() {
            lock (this.syncLock) {
                return new List<Target>(sortedTargets);
            }
        }
        #endregion

        #region manipulation

        /// <summary>
        /// Serializes the target to XML property-list data and writes it atomically, by way of the
        /// temp directory, to the UUID-named file. If any step fails, the method returns false with
        /// error set by that step. Holding syncLock for the write serializes it with deletes. The
        /// watcher's reload then picks up the new file.
        /// </summary>
        public bool SaveTarget(Target theTarget, ref FError error) {
            lock (this.syncLock) {
                var data = theTarget.ToPlist().ToXMLData(ref error);
                if (data == null) {
                    return false;
                }
                string path = this.GetPathForTarget(theTarget);
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(path, ref error)) {
                    return false;
                }
                if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), data, path, ref error)) {
                    return false;
                }
                log.Debug("saved target " + theTarget);
            }
            return true;
        }
        /// <summary>
        /// Because the file path comes from the UUID, a new target with the same UUID simply
        /// overwrites the old file. Only a UUID change deletes the old target first, together with
        /// its secret, passphrase and cache. If the save then fails, the old target stays deleted
        /// and false is returned.
        /// </summary>
        public bool ReplaceTarget(Target theOldTarget, Target theNewTarget, ref FError error) {
            if (!theOldTarget.UUID.Equals(theNewTarget.UUID)) {
                if (!this.DeleteTarget(theOldTarget, ref error)) {
                    return false;
                }
            }
            if (!this.SaveTarget(theNewTarget, ref error)) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Clearing the connection cache happens first, outside the lock, and its failures are only
        /// logged. Under the lock, a failure to remove the target file, the secret or the
        /// passphrase returns false at once and leaves the earlier steps done. A failure to remove
        /// the cache directory is retried once and never makes the method fail.
        /// </summary>
        public bool DeleteTarget(Target theTarget, ref FError error) {
            // First, delete the cache

            FError faError = null;
            var targetConnection = TargetConnection.NewTargetConnection(theTarget, ref faError);
            if (targetConnection == null) {
                log.Error("failed to clear cache: " + faError.Description);
            }
            else if (!targetConnection.ClearAllCachedData(ref faError)) {
                log.Error("failed to clear cache: " + faError.Description);
            }

            lock (syncLock) {

                string path = this.GetPathForTarget(theTarget);
                if (!FileManager.SharedFileManager.RemoveItemAtPath(path, ref error)) {
                    return false;
                }
                if (!theTarget.DeleteSecret(ref error)) {
                    return false;
                }
                if (!theTarget.DeletePassphrase(ref error)) {
                    return false;
                }
                var cacheDir = UserLibrary.GetArqUserLibraryPath() + "/Cache/" + theTarget.UUID;
                if (!FileManager.SharedFileManager.RemoveItemAtPath(cacheDir, ref faError)) {
                    log.Debug("failed to delete cache directory (retrying) " + cacheDir + ": " + faError.Description);
                    // Pauses one second before the single retry. A second failure is logged, but
                    // the method still returns true.
                    Thread.Sleep(1000);

                    if (!FileManager.SharedFileManager.RemoveItemAtPath(cacheDir, ref faError)) {
                        log.Error("failed to delete cache directory " + cacheDir + ": " + faError.Description);
                    }
                }
            }

            return true;
        }

        #endregion

        #region internal

        /// <summary>
        /// For example, a UUID of "ABC" maps to "&lt;library&gt;/config/targets/ABC.target".
        /// </summary>
        private string GetPathForTarget(Target theTarget) {
            return this.GetTargetsDir() + "/" + theTarget.UUID + ".target";
        }
        #endregion

        #region file system events

        /// <summary>
        /// A failure to create the directory is only logged, and the watcher is still set up. The
        /// NotifyFilter covers names and last-write times, and all four event kinds go to the same
        /// handler.
        /// </summary>
        private void monitorForChanges() {
            this.watcher = new IFileSystemWatcher();

            FError error = null;
            string targetsDir = GetTargetsDir();
            if (!FileManager.SharedFileManager.ItemExistsAtPath(targetsDir) && !FileManager.SharedFileManager.CreateDirectory(targetsDir, true, ref error)) {
                log.Error("failed to create " + targetsDir + ": " + error);
            }
            this.watcher.Path = Strings.GetWindowsPath(targetsDir, ref error);
            this.watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName | NotifyFilters.LastWrite;
            this.watcher.Changed += new FileSystemEventHandler(OnChanged);
            this.watcher.Created += new FileSystemEventHandler(OnChanged);
            this.watcher.Deleted += new FileSystemEventHandler(OnChanged);
            this.watcher.Renamed += new RenamedEventHandler(OnChanged);
            this.watcher.EnableRaisingEvents = true;
        }

        /// <summary>
        /// Runs on the watcher's event thread and reloads every target whatever file changed, so a
        /// single save can cause several reloads, each of which diffs against the last.
        /// </summary>
        static void OnChanged(object source, FileSystemEventArgs e) {
            TargetFactory.SharedTargetFactory.TargetFilesChanged();
        }

        /// <summary>
        /// Reads all the files again and swaps in the new list under the lock, then diffs the old
        /// and new lists by UUID outside it. A UUID found only in the old list is reported as
        /// deleted. One found in both lists but with targets that are not Equal is reported as
        /// updated. One found only in the new list is reported as added. Example: old {A, B} and
        /// new {B', C} with B' not equal to B gives deleted A, updated B to B', and added C.
        /// </summary>
        void TargetFilesChanged() {
            log.Debug("TargetFilesChanged");
            HashSet<TargetFactoryChangeListener> listenersCopy = new HashSet<TargetFactoryChangeListener>();
            Dictionary<string, Target> oldUUIDsToTargets = new Dictionary<string, Target>();
            Dictionary<string, Target> newUUIDsToTargets = new Dictionary<string, Target>();

            lock (this.syncLock) {
                foreach (TargetFactoryChangeListener listener in this.changeListeners) {
                    listenersCopy.Add(listener);
                }

                FError error = null;
                List<Target> newSortedTargets = this.GetSortedTargets(ref error);
                // If the directory listing fails, the old list is kept and no notifications are
                // sent. A single file that cannot be parsed is skipped further down, so its target
                // shows up here as deleted instead.
                if (newSortedTargets == null) {
                    log.Error("error reading targets from files: " + error.Description);
                    return;
                }
                log.Debug("got " + newSortedTargets.Count + " targets");

                // Two files holding the same UUID map to one entry; the last one read is kept.
                foreach (var target in sortedTargets) {
                    oldUUIDsToTargets[target.UUID] = target;
                }
                foreach (var target in newSortedTargets) {
                    newUUIDsToTargets[target.UUID] = target;
                }
                // Clear followed by AddRange keeps the same List instance that the other methods
                // copy from.
                sortedTargets.Clear();
                sortedTargets.AddRange(newSortedTargets);
            }

            foreach (var oldUUID in oldUUIDsToTargets.Keys) {
                Target oldTarget = oldUUIDsToTargets.ContainsKey(oldUUID) ? oldUUIDsToTargets[oldUUID] : null;
                Target newTarget = newUUIDsToTargets.ContainsKey(oldUUID) ? newUUIDsToTargets[oldUUID] : null;
                if (newTarget == null) {
                    log.Debug("TargetFactoryTargetWasDeleted: " + oldTarget);
                    foreach (TargetFactoryChangeListener listener in listenersCopy) {
                        log.Debug("TargetFactoryTargetWasDeleted: notifying " + listener);
                        listener.TargetFactoryTargetWasDeleted(oldTarget);
                    }
                } else if (!oldTarget.Equals(newTarget)) {
                    log.Debug("TargetFactoryTargetWasUpdated from " + oldTarget + " to " + newTarget);
                    foreach (TargetFactoryChangeListener listener in listenersCopy) {
                        log.Debug("TargetFactoryTargetWasUpdated: notifying " + listener);
                        listener.TargetFactoryWasUpdatedFromTo(oldTarget, newTarget);
                    }
                }
                // else the target for the UUID did not change

                newUUIDsToTargets.Remove(oldUUID);
            }

            // Each old UUID was removed from this map during the loop above, so what is left are
            // the UUIDs that did not exist before, and each is reported as added.
            foreach (var newTarget in newUUIDsToTargets.Values) {
                log.Debug("TargetFactoryTargetWasAdded: " + newTarget);
                foreach (TargetFactoryChangeListener listener in listenersCopy) {
                    log.Debug("TargetFactoryTargetWasAdded: notifying " + listener);
                    listener.TargetFactoryTargetWasAdded(newTarget);
                }
            }
        }
        #endregion

        #region internal

        string GetTargetsDir() {
            return UserLibrary.GetArqUserLibraryPath() + "/config/targets";
        }
        private static int CompareTargetsByUUID(Target x, Target y) {
            return x.UUID.CompareTo(y.UUID);
        }
        /// <summary>
        /// A targets path that is missing or is not a directory gives an empty list, not an error.
        /// Only a failed directory listing returns null. Every entry in the directory is parsed,
        /// whatever its extension. Entries that fail to parse are logged and skipped, and the rest
        /// are sorted by comparing their UUID strings.
        /// </summary>
        List<Target> GetSortedTargets(ref FError error) {
            var retval = new List<Target>();
            bool isDir = false;
            string targetsDir = this.GetTargetsDir();

            if (FileManager.SharedFileManager.ItemExistsAtPath(targetsDir, ref isDir) && isDir) {
                List<string> filenames = FileManager.SharedFileManager.GetContentsOfDirectory(targetsDir, ref error);
                if (filenames == null) {
                    return null;
                }
                foreach (var filename in filenames) {
                    var plistPath = Strings.GetStringByAppendingPathComponent(targetsDir, filename);
                    FError faError = null;
                    Target target = this.GetTargetWithPlistPath(plistPath, ref faError);
                    if (target == null) {
                        log.Error("failed to parse target file " + plistPath + ": " + faError);
                    } else {
                        retval.Add(target);
                    }
                }
            }
            retval.Sort(CompareTargetsByUUID);
            return retval;
        }
        /// <summary>
        /// Reads the whole file into memory and parses it as a dictionary property list. It accepts
        /// only a "targetType" string equal to "s3". A missing type or any other type sets an error
        /// with code -1 and returns null.
        /// </summary>
        Target GetTargetWithPlistPath(string thePlistPath, ref FError error) {
            using (var data = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(thePlistPath, data, ref error)) {
                    return null;
                }
                DictNode plist = DictNode.DictNodeWithXMLData(data.ToArray(), ref error);
                if (plist == null) {
                    return null;
                }
                StringNode targetTypeNode = plist.StringNodeForKey("targetType");
                if (targetTypeNode == null) {
                    error = new FError(ERROR_DOMAIN, -1, "missing targetType");
                    return null;
                }
                string targetTypeString = targetTypeNode.StringValue();
                if (targetTypeString.Equals("s3")) {
                    return new Target(plist);
                } else {
                    error = new FError(ERROR_DOMAIN, -1, "unknown target type '" + targetTypeString + "'");
                    return null;
                }
            }
        }
        #endregion

        #region util

        private string ErrorDomain {
            get { return ERROR_DOMAIN; }
        }
        #endregion
    }


}
