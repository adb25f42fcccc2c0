/*
 * Moves the object files in a target's Amazon Drive objects directory from one flat folder into
 * subfolders named by the first two characters of each name. A version file next to the objects
 * directory records version 3 once every move succeeds, so later runs return early. New reads the
 * target's secret and builds a RemoteFS; if that fails it returns null. Listing, moving, reading,
 * writing and status reporting all pass the weakly held file-scanner delegate.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Reflection;
using System.Xml.XPath;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;

namespace Selrinor
{
    public class AmazonDriveObjectMigrator
    {
        /// <summary>
        /// Written to objectsversion.json after a full migration; a stored value equal to this
        /// skips all work.
        /// </summary>
        private const int CURRENT_OBJECTS_VERSION = 3;

        /// <summary>
        /// Returns null with error set when Init cannot get the target's secret.
        /// </summary>
        public static AmazonDriveObjectMigrator New(Target theTarget, string theComputerUUID, FileScannerDelegate theFSD, ref FError error)
        {
            return new AmazonDriveObjectMigrator().Init(theTarget, theComputerUUID, theFSD, ref error);
        }

        private AmazonDriveObjectMigrator()
        {
        }

        private AmazonDriveObjectMigrator Init(Target theTarget, string theComputerUUID, FileScannerDelegate theFSD, ref FError error)
        {
            this.target = theTarget;
            this.computerUUID = theComputerUUID;
            // Held weakly so the migrator does not keep the delegate alive; every use reads Target
            // again.
            this.fileScannerDelegate = new WeakReference(theFSD);
            
            // A root path "/" becomes empty so that paths do not start with "//". For example,
            // endpoint path "/Arq" and computer UUID U give "/Arq/U/objects".
            String branch = Uris.GetPath(theTarget.Endpoint);
            if (branch.Equals("/"))
            {
                branch = "";
            }
            this.objectsDir = branch + "/" + theComputerUUID + "/objects";
            this.objectsVersionPath = branch + "/" + theComputerUUID + "/objectsversion.json";
            string secret = theTarget.GetSecret(ref error);
            if (secret == null)
            {
                return null;
            }
            AmazonDrive amazonDrive = AmazonDriveFactory.SharedFactory.GetAmazonDrive(theTarget.UUID, secret);
            this.amazonDriveRemoteFS = new RemoteFS(amazonDrive, theTarget.UUID);
            return this;
        }

        public string GetErrorDomain()
        {
            return "AmazonDriveObjectMigratorErrorDomain";
        }

        /// <summary>
        /// A failed version read is only logged and the migration still runs. Any stored version
        /// other than 3 also runs it.
        /// </summary>
        public bool Migrate(ref FError error)
        {
            int objectsVersion = 0;
            if (!this.GetObjectsVersion(ref objectsVersion, ref error))
            {
                log.Info("failed to read objects version: " + error.ToString());
                // continue!
            }
            else if (objectsVersion == AmazonDriveObjectMigrator.CURRENT_OBJECTS_VERSION)
            {
                log.Info("AmazonDrive object version is current; nothing to migrate");
                // no-op
                return true;
            }

            Dictionary<string, Item> itemsByName = this.amazonDriveRemoteFS.GetItemsByNameInDirectory(this.objectsDir, this.fileScannerDelegate.Target as FileScannerDelegate, ref error);
            if (itemsByName == null)
            {
                return false;
            }

            bool ret = true;
            foreach (string itemName in itemsByName.Keys)
            {
                // Called on every item but sends the message only once. A false result stops the
                // loop and the migration.
                if (!this.UpdateStatusMessage(ref error))
                {
                    ret = false;
                    break;
                }

                // Only 40-character names are moved; every other name in the directory is left in
                // place.
                if (itemName.Length == 40)
                {
                    if (!this.MigrateFile(this.objectsDir, itemsByName[itemName], ref error))
                    {
                        ret = false;
                        break;
                    }
                }
                else
                {
                    log.Debug("not moving " + itemName);
                }
            }

            // The version is stored only after every move succeeded, so a partial run leaves the
            // old version and the next Migrate walks the directory again.
            if (!ret)
            {
                return false;
            }

            if (!this.StoreObjectsVersion(ref error))
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Downloads the whole version file into memory and parses it as JSON. A parse failure, a
        /// missing "objects_version" key or a non-integer value becomes an FError with code -1.
        /// </summary>
        private bool GetObjectsVersion(ref int objectsVersion, ref FError error)
        {
            using (MemoryStream objectsVersionJSONBuf = new MemoryStream())
            {
                if (!this.amazonDriveRemoteFS.GetContentsOfFile(this.objectsVersionPath, objectsVersionJSONBuf, null, this.fileScannerDelegate.Target as FileScannerDelegate, ref error))
                {
                    return false;
                }

                try
                {
                    JToken objectsVersionJSON = JToken.Parse(Encoding.UTF8.GetString(objectsVersionJSONBuf.ToArray()));
                    objectsVersion = (int)objectsVersionJSON["objects_version"];
                    return true;
                }
                catch (Exception e)
                {
                    error = new FError(this.GetErrorDomain(), -1, e.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Writes {"objects_version":3} with CreateFileAtomically; success means that call returned
        /// non-null.
        /// </summary>
        private bool StoreObjectsVersion(ref FError error)
        {
            Dictionary<string, object> json = new Dictionary<string, object>();
            json.Add("objects_version", CURRENT_OBJECTS_VERSION);
            string jsonStr = JsonConvert.SerializeObject(json);
            using (MemoryStream objectsVersionStream = new MemoryStream(Encoding.UTF8.GetBytes(jsonStr)))
            {
                return this.amazonDriveRemoteFS.CreateFileAtomically(objectsVersionStream, 0, objectsVersionStream.Length, this.objectsVersionPath, null, this.fileScannerDelegate.Target as FileScannerDelegate, ref error) != null;
            }
        }

        /// <summary>
        /// For a 40-character name "ab" followed by 38 more characters, the file moves from
        /// objectsDir/ab… to objectsDir/ab/ followed by those 38 characters.
        /// </summary>
        private bool MigrateFile(string objectsDir, Item theItem, ref FError error)
        {
            string oldPath = objectsDir + "/" + theItem.Name;
            string newDirname = objectsDir + "/" + theItem.Name.Substring(0, 2);
            string newPath = newDirname + "/" + theItem.Name.Substring(2);
            return this.amazonDriveRemoteFS.MoveItem(oldPath, newPath, this.fileScannerDelegate.Target as FileScannerDelegate, ref error);
        }

        /// <summary>
        /// The flag limits the status update to one call per migrator instance.
        /// </summary>
        private bool UpdateStatusMessage(ref FError error)
        {
            if (!this.updatedCommitterStatusMessage)
            {
                HTTPThrottle throttle = null;
                if (!(this.fileScannerDelegate.Target as FileScannerDelegate).FileScannerStatusDidChange("Migrating Arq's Amazon Cloud Drive data to a more efficient structure (one-time, long operation", null, 0, false, 0, 0, ref throttle, ref error))
                {
                    return false;
                }
                this.updatedCommitterStatusMessage = true;
            }
            return true;
        }

        private readonly static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private Target target;
        private string computerUUID;
        private WeakReference fileScannerDelegate;
        private RemoteFS amazonDriveRemoteFS;
        private string objectsDir;
        private string objectsVersionPath;
        private bool updatedCommitterStatusMessage;
    }
}
