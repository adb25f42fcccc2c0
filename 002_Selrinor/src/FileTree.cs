/*
 * Lists the entries under a path as FileTreeObject items. The exact path "/" stands for a virtual
 * root of local drives and network volumes in Unix-style form. Any other path is listed through
 * the shared FileManager, and each child path is built by joining the parent path and the entry
 * name. GetRootWindowsPaths is separate: it returns drive names and network volume paths in
 * Windows form. Every listing method reports failure by setting the ref FError and returning null,
 * so an empty list always means success with no entries.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;

namespace Selrinor {
    public class FileTree {
        static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private string path;

        /* Error domain */
        static public string GetErrorDomain() {
            return "FileTreeGetErrorDomain";
        }

        /* Get root paths like C:/ */
        public static List<string> GetRootWindowsPaths(ref FError error) {
            List<string> winPaths = new List<string>();
            try {
                // Directory.GetLogicalDrives returns drive root names such as "C:\", which are
                // added unchanged.
                string[] allLogicalDrives = Directory.GetLogicalDrives();
                winPaths.AddRange(allLogicalDrives);
            } catch (System.Exception e) { 
                log.Debug("exception in GetRootWindowsPaths: " + e.Message + "; " + e.StackTrace);
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null; 
            }
            // Add network volumes
            NetworkVolumeFactory.SharedNetworkVolumeFactory.GetSortedNetworkVolumes().ForEach(nv => { winPaths.Add(nv.WindowsPath); });
            return winPaths;
       
        }

        public FileTree(string thePath) { this.path = thePath; }
        
        public List<FileTreeObject> GetChildren(ref FError error) {

            // Is this a request for roots?
            if (path.Equals("/")) {
                // Only an exact match of "/" counts as the root; "" or "//" goes on to the
                // directory listing below.
                return GetRoots(ref error);
            }
            
            List<string> directoryContentsItems = FileManager.SharedFileManager.GetContentsOfDirectory(path, ref error);
            // A null result means the FileManager call has already filled in the error, which is
            // passed up unchanged.
            if (directoryContentsItems == null) { return null; }
            List<FileTreeObject> lstFTO = new List<FileTreeObject>();
            foreach (string itemName in directoryContentsItems) {
                // The join is plain string concatenation with no normalisation, for example
                // "/c/Users" and "a" give "/c/Users/a".
                string itemPath = path + "/" + itemName;
                bool isBucket = false;
                // The return value is not used, so isBucket stays false unless this call sets it
                // through the ref argument.
                FileManager.SharedFileManager.ItemExistsAtPath(itemPath, ref isBucket);
                lstFTO.Add(new FileTreeObject(itemPath, isBucket));

            }
            return lstFTO;
        }
        public List<FileTreeObject> GetRoots(ref FError error) {
            //  Look for Drives
            DriveInfo[] allDrives = null;
            try {
                allDrives = DriveInfo.GetDrives();
            } catch (System.Exception e) {
                log.Debug("exception in GetRoots: " + e.Message + "; " + e.StackTrace);
                error = new FError(GetErrorDomain(), -1, "Failed to get logical drives: " + e.Message);
                return null;
            }
            var lstRoots = new List<FileTreeObject>();
            foreach (DriveInfo d in allDrives) {
                // Each drive name such as "C:\" is converted to a Unix-style path. A single failed
                // conversion discards the whole list and returns null, with the error left as
                // Strings set it.
                string path = Strings.GetUnixPathForWindowsPath(d.Name, ref error);
                if (path == null) { return null; }
                // Drive and network volume roots are always created with the flag set to true.
                lstRoots.Add(new FileTreeObject(path, true));
            }
            NetworkVolumeFactory.SharedNetworkVolumeFactory.GetSortedNetworkVolumes().ForEach(nv => { lstRoots.Add(new FileTreeObject(nv.UnixPath, true)); });
            return lstRoots;
            
        }
        
    }
}
