/*
 * Performs a one-time reorganisation of a Dropbox target's object store. Each object in
 * <path>/<computerUUID>/objects whose name is exactly 40 characters moves into a subfolder named
 * after its first two characters. Afterwards objectsversion.json is written with version 3, so
 * later runs skip the work. NewDropboxObjectMigrator returns null when the target's secret cannot
 * be read. Migrate then reads the version, lists the directory, moves the objects and stores the
 * version, all through one RemoteFS.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace Selrinor
{
    public class DropboxObjectMigrator
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Version written once migration completes. Migrate does nothing when the stored version
        /// already equals this.
        /// </summary>
        private const int CURRENT_OBJECTS_VERSION = 3;

        private Target target;
        private string computerUUID;
        private WeakReference fileScannerDelegate;
        private RemoteFS dropboxRemoteFS;
        private string objectsDir;
        private string objectsVersionPath;

        /// <summary>
        /// Ensures the status message is sent at most once per instance, and only when at least one
        /// object is actually moved.
        /// </summary>
        private bool updatedCommitterStatusMessage;

        public static DropboxObjectMigrator NewDropboxObjectMigrator(Target theTarget, string theComputerUUID, FileScannerDelegate theFSD, ref FError error)
        {
            return new DropboxObjectMigrator().Init(theTarget, theComputerUUID, theFSD, ref error);
        }

        private DropboxObjectMigrator()
        {
        }

        private DropboxObjectMigrator Init(Target theTarget, string theComputerUUID, FileScannerDelegate theFSD, ref FError error)
        {
            target = theTarget;
            computerUUID = theComputerUUID;
            fileScannerDelegate = new WeakReference(theFSD);

            string thePath = Uris.GetPath(theTarget.Endpoint);
            // A root path "/" becomes empty, so the directories come out as "/UUID/objects" rather
            // than "//UUID/objects".
            if (thePath.Equals("/"))
            {
                thePath = "";
            }
            this.objectsDir = thePath + "/" + theComputerUUID + "/objects";
            this.objectsVersionPath = thePath + "/" + theComputerUUID + "/objectsversion.json";

            // dropbox
            string secret = theTarget.GetSecret(ref error);
            if (secret == null)
            {
                return null;
            }
            Dropbox dropbox = new Dropbox(secret);
            this.dropboxRemoteFS = new RemoteFS(dropbox, theTarget.UUID);

            return this;
        }

        public string GetErrorDomain()
        {
            return "DropboxObjectMigratorErrorDomain";
        }

        /// <summary>
        /// Returns true when the stored version is current, or when every 40-character object moved
        /// and the version file was written.
        /// </summary>
        public bool Migrate(ref FError error)
        {
            // Check for objectsversion.json.    
            int objectsVersion = 0;
            // Any failure to read or parse the version file is only logged, and migration goes
            // ahead as for an old version.
            if (!GetObjectsVersion(ref objectsVersion, ref error))
            {
                log.Info("failed to read objects version: " + error.ToString());
            }
            else if (objectsVersion == CURRENT_OBJECTS_VERSION)
            {
                // objects version is current
                log.Info("Dropbox object version is current; nothing to migrate");
                return true;
            }

            // Get all the kv's in the objects dir.
            Dictionary<string, Item> itemsByName = this.dropboxRemoteFS.GetItemsByNameInDirectory(objectsDir, (TargetConnectionDelegate)(fileScannerDelegate.Target), ref error);
            if (itemsByName == null)
            {
                return false;
            }
            bool ret = true;
            foreach (string itemName in itemsByName.Keys)
            {
                Item item = itemsByName[itemName];
                string itemPath = objectsDir + "/" + item.Name;
                // Only 40-character names are moved. A moved object sits in a two-character folder
                // under a 38-character name, so a rerun does not move it again; the two-character
                // folders themselves are skipped.
                if (item.Name.Length == (40))
                {
                    if (!updatedCommitterStatusMessage)
                    {
                        updatedCommitterStatusMessage = true;
                        HTTPThrottle unusedThrottle = null;
                        if (!((FileScannerDelegate)fileScannerDelegate.Target).FileScannerStatusDidChange("Migrating Dropbox objects to a more efficient structure (one-time, long operation)", null, 0, false, 0, 0, ref unusedThrottle, ref error))
                        {
                            return false;
                        }
                    }
                    if (!MigrateObject(this.objectsDir, item.Name, ref error))
                    {
                        ret = false;
                        // After the first failed move, the loop stops. The version file is then
                        // not written below, so later runs retry the migration.
                        break;
                    }
                }
                else
                {
                    log.Debug("not moving " + item + " in " + objectsDir);
                }
            }

            // Write the objectsversion.json.
            if (ret && !StoreObjectsVersion(ref error))
            {
                return false;
            }

            return ret;
        }

        private bool MigrateObject(string theObjectsDir, string theItemName, ref FError error)
        {
            // For example, "ab" + 38 more characters moves from objects/ab<rest> to
            // objects/ab/<rest>.
            string firstTwoChars = theItemName.Substring(0, 2);
            string minusFirstTwoChars = theItemName.Substring(2);
            string fromPath = theObjectsDir + "/" + theItemName;
            string toPath = theObjectsDir + "/" + firstTwoChars + "/" + minusFirstTwoChars;
            return this.dropboxRemoteFS.MoveItem(fromPath, toPath, (FileScannerDelegate)(fileScannerDelegate.Target), ref error);
        }

        /// <summary>
        /// Returns false if the file cannot be fetched. Any exception while parsing the JSON or
        /// reading objects_version becomes an FError with code -1.
        /// </summary>
        private bool GetObjectsVersion(ref int objectsVersion, ref FError error)
        {
            // If it's not there, objectsVersion = 0.
            using (MemoryStream stream = new MemoryStream())
            {
                if (!this.dropboxRemoteFS.GetContentsOfFile(this.objectsVersionPath, stream, null, (FileScannerDelegate)(fileScannerDelegate.Target), ref error))
                {
                    return false;
                }
                try
                {
                    JToken token = JToken.Parse(System.Text.Encoding.UTF8.GetString(stream.ToArray()));
                    objectsVersion = token["objects_version"].Value<int>();
                    return true;
                }
                catch (Exception ex)
                {
                    error = new FError(GetErrorDomain(), -1, ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes {"objects_version":3} with CreateFileAtomically. A non-null return from that call
        /// counts as success.
        /// </summary>
        private bool StoreObjectsVersion(ref FError error)
        {
            Dictionary<String, Object> map = new Dictionary<string, object>();
            map.Add("objects_version", CURRENT_OBJECTS_VERSION);
            string json = JsonConvert.SerializeObject(map);
            using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
            {
                return this.dropboxRemoteFS.CreateFileAtomically(ms, 0, ms.Length, this.objectsVersionPath, null, (FileScannerDelegate)(fileScannerDelegate.Target), ref error) != null;
            }
        }
    }
}
