/*
 * Keeps the saved network volumes in memory, sorted by UUID, and in step with the volume files on
 * disk. The constructor creates the folder, starts a FileSystemWatcher on it and loads the files.
 * Every later file event reloads the whole folder, and NetworkVolumeFilesChanged compares the old
 * and new lists to tell listeners what was added, updated or deleted. Saving and deleting only
 * change files, so listeners hear of them through the watcher. syncLock guards the listener set
 * and the list, and listener callbacks run outside it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Selrinor {
    /// <summary>
    /// Keeps the saved network volumes, one "&lt;UUID&gt;.networkvolume" file (NetworkVolumeIO
    /// format) each in the config networkvolumes folder, tells listeners of changes to that
    /// folder, and connects a volume's share with its stored credentials.
    /// </summary>
    public class NetworkVolumeFactory {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static NetworkVolumeFactory SharedNetworkVolumeFactory {
            get { return theSharedNetworkVolumeFactory; }
        }
        /// <summary>
        /// Built by the static initializer when the type is first used, so the folder and watcher
        /// are set up at that moment.
        /// </summary>
        static NetworkVolumeFactory theSharedNetworkVolumeFactory = new NetworkVolumeFactory();

        private const string ERROR_DOMAIN = "NetworkVolumeFactoryErrorDomain";
        private const string EXTENSION = ".networkvolume";

        /// <summary>
        /// A set, so adding one listener twice registers it once.
        /// </summary>
        private HashSet<NetworkVolumeFactoryChangeListener> changeListeners = new HashSet<NetworkVolumeFactoryChangeListener>();
        private List<NetworkVolume> sortedNetworkVolumes = new List<NetworkVolume>();
        private FileSystemWatcher watcher;
        private readonly object syncLock = new object();

        NetworkVolumeFactory() {
            FError error = null;
            string dir = GetNetworkVolumesDir();
            // The watcher starts when the folder exists or was just created; if creating it fails
            // there are no live updates, only the load below.
            if (!FileManager.SharedFileManager.ItemExistsAtPath(dir) && !FileManager.SharedFileManager.CreateDirectory(dir, true, ref error)) {
                log.Error("failed to create " + dir + ": " + error);
            } else {
                this.watcher = new FileSystemWatcher(Strings.GetWindowsPath(dir, ref error));
                // File names and write times are watched, so creating, rewriting, renaming or
                // deleting a volume file raises an event; one save may raise several, each causing
                // a reload.
                this.watcher.NotifyFilter = NotifyFilters.FileName | NotifyFilters.LastWrite;
                this.watcher.Changed += OnChanged;
                this.watcher.Created += OnChanged;
                this.watcher.Deleted += OnChanged;
                this.watcher.Renamed += OnChanged;
                this.watcher.EnableRaisingEvents = true;
            }
            // No listener can be registered yet, so this first load only fills the list.
            NetworkVolumeFilesChanged();
        }

        public string GetErrorDomain() {
            return ERROR_DOMAIN;
        }

        public void AddListener(NetworkVolumeFactoryChangeListener theListener) {
            lock (this.syncLock) {
                this.changeListeners.Add(theListener);
            }
        }

        public void RemoveListener(NetworkVolumeFactoryChangeListener theListener) {
            lock (this.syncLock) {
                this.changeListeners.Remove(theListener);
            }
        }

        public List<NetworkVolume> GetSortedNetworkVolumes() {
            lock (this.syncLock) {
                // A copy, so callers can keep or change it while reloads swap the list.
                return new List<NetworkVolume>(this.sortedNetworkVolumes);
            }
        }

        public bool SaveNetworkVolume(NetworkVolume theNetworkVolume, ref FError error) {
            using (MemoryStream ms = new MemoryStream()) {
                NetworkVolumeIO.Write(theNetworkVolume, ms);
                string path = GetNetworkVolumesDir() + "/" + theNetworkVolume.UUID + EXTENSION;
                // Serialized in memory and written atomically through the temp folder once the
                // folder exists; the file is named by UUID, so saving a known volume replaces its
                // file.
                return FileManager.SharedFileManager.EnsureParentPathExistsForPath(path, ref error)
                    && FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), ms.ToArray(), path, ref error);
            }
        }

        public bool DeleteNetworkVolume(NetworkVolume theNetworkVolume, ref FError error) {
            // The password is deleted only after the file is removed; if removal fails the
            // password stays.
            return FileManager.SharedFileManager.RemoveItemAtPath(GetNetworkVolumesDir() + "/" + theNetworkVolume.UUID + EXTENSION, ref error)
                && theNetworkVolume.DeletePassword(ref error);
        }

        /// <summary>
        /// Connects the share of the saved volume whose Unix path holds thePath, e.g. "//nas/backup"
        /// for "//nas/backup/a/b", with the volume's username and stored password.
        /// </summary>
        public bool ConnectNetworkVolumeForPath(string thePath, ref FError error) {
            NetworkVolume volume = null;
            // The list is in UUID order, so when two volumes both cover the path, the first in
            // that order wins.
            foreach (NetworkVolume nv in GetSortedNetworkVolumes()) {
                string prefix = Strings.GetStringByDeletingTrailingSlash(nv.UnixPath);
                // Case-insensitive; the "/" after the prefix keeps "//nas/backup" from matching
                // "//nas/backup2/a", while a path equal to the prefix still matches.
                if (thePath.Equals(prefix, StringComparison.OrdinalIgnoreCase) || thePath.StartsWith(prefix + "/", StringComparison.OrdinalIgnoreCase)) {
                    volume = nv;
                    break;
                }
            }
            if (volume == null) {
                error = new FError(UNCVolumeConstants.ErrorDomain, FError.ERROR_CONNECTION, "no network volume saved for " + thePath);
                return false;
            }
            string password = volume.GetPassword(ref error);
            if (password == null) {
                return false;
            }
            try {
                NETRESOURCE res = new NETRESOURCE();
                // Only type and remote name are set; with no local name the share is connected
                // without a drive letter, and flags 0 ask for no special handling.
                res.dwType = RESOURCETYPE_DISK;
                res.lpRemoteName = volume.WindowsPath;
                int result = WNetAddConnection2(res, password, volume.Username, 0);
                // A nonzero return is a Win32 error code, turned into its system message through
                // Win32Exception.
                if (result != 0) {
                    error = new FError(UNCVolumeConstants.ErrorDomain, FError.ERROR_CONNECTION, "failed to connect " + volume.WindowsPath + ": " + new System.ComponentModel.Win32Exception(result).Message);
                    return false;
                }
            } catch (Exception e) {
                log.Debug("exception connecting " + volume.WindowsPath + ": " + e);
                error = new FError(UNCVolumeConstants.ErrorDomain, FError.ERROR_CONNECTION, "failed to connect " + volume.WindowsPath + ": " + e.Message);
                return false;
            }
            log.Info("connected network volume " + volume.WindowsPath);
            return true;
        }

        /// <summary>
        /// Runs on the watcher's thread for each event and reloads the shared instance's whole
        /// folder.
        /// </summary>
        static void OnChanged(object source, FileSystemEventArgs e) {
            SharedNetworkVolumeFactory.NetworkVolumeFilesChanged();
        }

        /// <summary>
        /// Reloads the files and reports volumes that were added, updated or deleted, by UUID.
        /// </summary>
        void NetworkVolumeFilesChanged() {
            List<NetworkVolumeFactoryChangeListener> listeners;
            List<NetworkVolume> oldVolumes;
            // Files are read outside the lock; only the swap of lists and the listener snapshot
            // happen inside it, so listeners are called without the lock held and may add or
            // remove listeners meanwhile.
            List<NetworkVolume> newVolumes = ReadNetworkVolumes();
            lock (this.syncLock) {
                listeners = new List<NetworkVolumeFactoryChangeListener>(this.changeListeners);
                oldVolumes = this.sortedNetworkVolumes;
                this.sortedNetworkVolumes = newVolumes;
            }
            Dictionary<string, NetworkVolume> newByUUID = new Dictionary<string, NetworkVolume>();
            // If two files carried the same UUID, the later one in the list would win here.
            newVolumes.ForEach(nv => newByUUID[nv.UUID] = nv);
            foreach (NetworkVolume oldVolume in oldVolumes) {
                NetworkVolume newVolume = null;
                // E.g. old A, B and new B′, C, where B′ differs from B by Equals: A is reported
                // deleted, B updated to B′, and C, the only UUID left in newByUUID, added.
                if (!newByUUID.TryGetValue(oldVolume.UUID, out newVolume)) {
                    listeners.ForEach(l => l.NetworkVolumeFactoryNetworkVolumeWasDeleted(oldVolume));
                } else if (!oldVolume.Equals(newVolume)) {
                    listeners.ForEach(l => l.NetworkVolumeFactoryNetworkVolumeWasUpdatedFromTo(oldVolume, newVolume));
                }
                // Removing every old UUID leaves only the new ones in the dictionary for the added
                // pass.
                newByUUID.Remove(oldVolume.UUID);
            }
            foreach (NetworkVolume added in newByUUID.Values) {
                listeners.ForEach(l => l.NetworkVolumeFactoryNetworkVolumeWasAdded(added));
            }
        }

        /// <summary>
        /// A file that can't be read is logged and skipped.
        /// </summary>
        List<NetworkVolume> ReadNetworkVolumes() {
            List<NetworkVolume> ret = new List<NetworkVolume>();
            string dir = GetNetworkVolumesDir();
            FError error = null;
            // A missing folder yields an empty list, which against a non-empty old list reports
            // every volume deleted.
            if (FileManager.SharedFileManager.ItemExistsAtPath(dir)) {
                List<string> names = FileManager.SharedFileManager.GetContentsOfDirectory(dir, ref error);
                if (names == null) {
                    log.Error("failed to list " + dir + ": " + error);
                    return ret;
                }
                foreach (string name in names) {
                    // Other files in the folder, such as leftovers without the extension, are
                    // ignored.
                    if (!name.EndsWith(EXTENSION)) {
                        continue;
                    }
                    using (MemoryStream ms = new MemoryStream()) {
                        NetworkVolume nv = null;
                        if (FileManager.SharedFileManager.GetContentsOfFile(dir + "/" + name, ms, ref error)) {
                            ms.Position = 0;
                            nv = NetworkVolumeIO.Read(ms, ref error);
                        }
                        if (nv == null) {
                            log.Error("failed to read network volume " + name + ": " + error);
                        } else {
                            ret.Add(nv);
                        }
                    }
                }
            }
            // Sorting by UUID keeps the order stable across reloads and fixes the order
            // ConnectNetworkVolumeForPath searches in.
            ret.Sort((x, y) => x.UUID.CompareTo(y.UUID));
            return ret;
        }

        string GetNetworkVolumesDir() {
            return UserLibrary.GetArqUserLibraryPath() + "/config/networkvolumes";
        }

        const int RESOURCETYPE_DISK = 1;

        /// <summary>
        /// Sequential layout mirrors the Win32 NETRESOURCE structure field for field; as a class,
        /// it is passed to native code by reference.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        class NETRESOURCE {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        /// <summary>
        /// Unicode charset so the strings go to the wide-character entry point of the Win32 call.
        /// </summary>
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        static extern int WNetAddConnection2(NETRESOURCE theNetResource, string thePassword, string theUsername, int theFlags);
    }
}
