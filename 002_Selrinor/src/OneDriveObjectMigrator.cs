/*
 * Maintains the objects version marker of a OneDrive target. It reads objectsversion.json under
 * the computer's folder and, unless the file already holds 4, writes one recording version 4. It
 * also has helpers that walk nested two-character folders and move each object to objects2/<first
 * two>/<rest> of its SHA-1 name. Remote calls go through a RemoteFS over MSGraph built in Init,
 * and the scanner delegate is held weakly and resolved on each call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using log4net;
using System.Diagnostics;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    public class OneDriveObjectMigrator {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// The only version StoreObjectsVersion writes, and the value that makes Migrate return
        /// early.
        /// </summary>
        private const int CURRENT_OBJECTS_VERSION = 4;
        
        private Target target;
        private string computerUUID;
        /// <summary>
        /// Held weakly, so the migrator does not keep the delegate alive. Each use reads Target and
        /// casts it, which yields null if the delegate was collected or is not of the cast type.
        /// </summary>
        private WeakReference fileScannerDelegate;
        private string objectsDir;
        private string objects2Dir;
        private string objectsVersionPath;
        private RemoteFS oneDriveRemoteFS;
        
        /// <summary>
        /// Returns null with error set when the target's secret cannot be read. Otherwise returns
        /// the initialised migrator.
        /// </summary>
        public static OneDriveObjectMigrator NewOneDriveObjectMigrator(Target theTarget, string theComputerUUID, FileScannerDelegate theFSD, ref FError error) {
            OneDriveObjectMigrator migrator = new OneDriveObjectMigrator();
            return migrator.Init(theTarget, theComputerUUID, theFSD, ref error);
        }
        
        private OneDriveObjectMigrator() {
        }
        
        private OneDriveObjectMigrator Init(Target theTarget, string theComputerUUID, FileScannerDelegate theFSD, ref FError error) {
            this.target = theTarget;
            this.computerUUID = theComputerUUID;
            this.fileScannerDelegate = new WeakReference(theFSD);
            
            string path = Uris.GetPath(theTarget.Endpoint);
            // A root endpoint path becomes empty so that joined paths start with a single slash.
            // Endpoint path "/" with computer C gives "/C/objects", while "/b" gives
            // "/b/C/objects".
            if (path.Equals("/")) {
                path = "";
            }
            this.objectsDir = path + "/" + theComputerUUID + "/objects";
            this.objects2Dir = path + "/" + theComputerUUID + "/objects2";
            this.objectsVersionPath = path + "/" + theComputerUUID + "/objectsversion.json";
            
            string targetOAuthSecret = theTarget.GetSecret(ref error);
            if (targetOAuthSecret == null) {
                return null;
            }
            // The second argument is true for every target type except TargetType.OneDrive.
            MSGraph msgraph = new MSGraph(targetOAuthSecret, !theTarget.TargetType.Equals(TargetType.OneDrive));
            this.oneDriveRemoteFS = new RemoteFS(msgraph, theTarget.UUID);
            return this;
        }
        
        public string GetErrorDomain() {
            return "OneDriveObjectMigratorErrorDomain";
        }
        
        public bool Migrate(ref FError error) {
            int objectsVersion = 0;
            // A failed read is only logged and falls through to rewriting the marker, as does any
            // version other than 4. For example, a stored 3 leads to {"objects_version":4} being
            // written. The method returns false only if that write fails.
            if (!GetObjectsVersion(ref objectsVersion, ref error)) {
                log.Info("failed to read objects version: " + error.ToString());
            }
            else if (objectsVersion == CURRENT_OBJECTS_VERSION) {
                log.Info("OneDrive object version is current; nothing to migrate");
                return true;
            }

            if (!this.StoreObjectsVersion(ref error)) {
                return false;
            }
            return true;
        }
        
        private bool GetObjectsVersion(ref int objectsVersion, ref FError error) {
            using (MemoryStream ms = new MemoryStream()) {
                if (!this.oneDriveRemoteFS.GetContentsOfFile(this.objectsVersionPath, ms, (DataTransferDelegate)null, this.fileScannerDelegate.Target as FileScannerDelegate, ref error)) {
                    return false;
                }

                byte[] result = ms.ToArray();
                
                try {
                    // Any parse failure, missing key or non-integer value is caught and becomes
                    // error code -1.
                    JToken jo = JToken.Parse(Encoding.UTF8.GetString(result));
                    objectsVersion = (int)jo["objects_version"];
                    return true;
                }
                catch (Exception ex) {
                    log.Debug("exception in GetObjectsVersion: " + ex.Message + "; " + ex.StackTrace);
                    error = new FError(this.GetErrorDomain(), -1, ex.Message);
                    return false;
                }
            }
        }
        
        private bool StoreObjectsVersion(ref FError error) {
            string json = JsonConvert.SerializeObject(new Dictionary<string, object>() { { "objects_version", CURRENT_OBJECTS_VERSION } });
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) {
                // Any non-null result from CreateFileAtomically is taken as success.
                return this.oneDriveRemoteFS.CreateFileAtomically(ms, 0, ms.Length, this.objectsVersionPath, (DataTransferDelegate)null, this.fileScannerDelegate.Target as FileScannerDelegate, ref error) != null;
            }
        }
        
        private bool MigrateObjectAtPath(string thePath, string theSHA1, ref FError error) {
            // Example: SHA-1 "abcdef" moves to objects2Dir + "/ab/cdef". The string needs at least
            // two characters, or Substring throws.
            string newPath = this.objects2Dir + "/" + theSHA1.Substring(0, 2) + "/" + theSHA1.Substring(2);

            log.Debug("migrating OneDrive object " + thePath + " to " + newPath);
            return this.oneDriveRemoteFS.MoveItem(thePath, newPath, this.fileScannerDelegate.Target as TargetConnectionDelegate, ref error);
        }
        
        private bool MigrateObjectsSubdirectory(string theSubdirectory, string theSHA1Prefix, ref FError error) {
            // Recurses into every item whose name is exactly two characters, appending that name
            // to the SHA-1 prefix. Any other name is taken as the rest of the hash, so
            // objects/ab/cd/ef01 started with an empty prefix yields "abcdef01". Stops at the
            // first failed listing or move, leaving the later items where they are.
            Dictionary<string, Item> itemsByName = this.oneDriveRemoteFS.GetItemsByNameInDirectory(theSubdirectory, this.fileScannerDelegate.Target as TargetConnectionDelegate, ref error);
            if (itemsByName == null) {
                return false;
            }
            bool ret = true;
            foreach (Item item in itemsByName.Values) {
                string itemPath = theSubdirectory + "/" + item.Name;
                if (item.Name.Length == 2) {
                    string sha1Prefix = theSHA1Prefix + item.Name;
                    if (!this.MigrateObjectsSubdirectory(itemPath, sha1Prefix, ref error)) {
                        ret = false;
                        break;
                    }
                }
                else {
                    string theSHA1 = theSHA1Prefix + item.Name;
                    if (!this.MigrateObjectAtPath(itemPath, theSHA1, ref error)) {
                        ret = false;
                        break;
                    }
                }
            }
            return ret;
        }
    }
}
