/*
 * Holds the metadata of one backup record and converts it between JSON and object form. The
 * JObject constructor reads each property from its camelCase key. ToJSON writes the properties
 * back into a plain dictionary and adds the derived relativePath. RelativePathFor places a record
 * under its plan and folder according to its creation time. Copy gives a duplicate that can be
 * edited separately, and MaxErrorSeverity reduces the record's errors to one severity.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class BackupRecord
    {
        public static readonly int CURRENT_BACKUP_RECORD_VERSION = 101;

        /// <summary>
        /// Builds the storage path from whole seconds since 1970, zero-padded to 12 digits and
        /// split after the fifth digit. For example, 123456789 seconds gives "000123456789", so the
        /// path ends in "/backuprecords/00012/3456789.backuprecord". The UInt64 cast drops any
        /// fractional seconds.
        /// </summary>
        public static string RelativePathFor(string theBackupPlanUUID, string theBackupFolderUUID, DateTime theCreationDateUtc)
        {
            string seconds = ((UInt64)Dates.TimeIntervalSince1970(theCreationDateUtc)).ToString("D12");
            string thousands = seconds.Substring(0, 5);
            string ones = seconds.Substring(5);
            return "/" + theBackupPlanUUID + "/backupfolders/" + theBackupFolderUUID + "/backuprecords/" + thousands + "/" + ones + ".backuprecord";
        }

        /// <summary>
        /// Leaves every property at its default, including a null BackupRecordErrors, which
        /// MaxErrorSeverity tolerates.
        /// </summary>
        public BackupRecord()
        {
        }

        /// <summary>
        /// The objects backupPlanJSON, node and arq5TreeBlobKey are read only when their key
        /// exists; otherwise the property stays null. creationDate must yield a value, because
        /// .Value is taken without a check.
        /// </summary>
        public BackupRecord(JObject theJSON)
        {
            Version = JObjects.IntValue(theJSON, "version");
            ArqVersion = JObjects.StringValue(theJSON, "arqVersion");
            BackupFolderUUID = JObjects.StringValue(theJSON, "backupFolderUUID");
            BackupPlanUUID = JObjects.StringValue(theJSON, "backupPlanUUID");
            // The integer is cast straight to the enum, so numbers without a named member pass
            // through as unnamed enum values.
            ComputerOSType = (ComputerOSType)JObjects.IntValue(theJSON, "computerOSType");
            CreationDateUtc = JObjects.DateValue(theJSON, "creationDate").Value;
            IsComplete = JObjects.BoolValue(theJSON, "isComplete");
            if (theJSON.ContainsKey("backupPlanJSON"))
            {
                BackupPlanJSON = theJSON["backupPlanJSON"].ToObject<Dictionary<string, object>>();
            }
            Arq5BucketXML = JObjects.StringValue(theJSON, "arq5BucketXML");
            // Errors are gathered into a fresh list, so after this constructor BackupRecordErrors
            // is an empty list, not null, when the key is absent.
            List<BackupRecordError> sBackupRecordErrors = new List<BackupRecordError>();
            if (theJSON.ContainsKey("backupRecordErrors"))
            {
                foreach (var el in theJSON["backupRecordErrors"] as JArray)
                {
                    BackupRecordError be = new BackupRecordError(el as JObject);
                    sBackupRecordErrors.Add(be);
                }
            }
            BackupRecordErrors = sBackupRecordErrors;
            LocalPath = JObjects.StringValue(theJSON, "localPath");
            LocalMountPoint = JObjects.StringValue(theJSON, "localMountPoint");
            DiskIdentifier = JObjects.StringValue(theJSON, "diskIdentifier");
            VolumeName = JObjects.StringValue(theJSON, "volumeName");
            StorageClass = JObjects.StringValue(theJSON, "storageClass");
            CopiedFromSnapshot = JObjects.BoolValue(theJSON, "copiedFromSnapshot");
            CopiedFromCommit = JObjects.BoolValue(theJSON, "copiedFromCommit");
            if (theJSON.ContainsKey("node"))
            {
                Node = new Node(theJSON["node"] as JObject);
            }
            NodeTreeVersion = JObjects.IntValue(theJSON, "nodeTreeVersion");
            if (theJSON.ContainsKey("arq5TreeBlobKey"))
            {
                Arq5TreeBlobKey = new BlobKey(theJSON["arq5TreeBlobKey"] as JObject);
            }
            VaultName = JObjects.StringValue(theJSON, "vaultName");
            Archived = JObjects.BoolValue(theJSON, "archived");
        }

        /// <summary>
        /// BackupRecordErrors gets a new list holding the same error objects, so adding or removing
        /// errors on the copy leaves the original's list unchanged. BackupPlanJSON is the same
        /// dictionary instance on both records.
        /// </summary>
        public BackupRecord Copy()
        {
            return new BackupRecord
            {
                Version = this.Version,
                ArqVersion = this.ArqVersion,
                BackupFolderUUID = this.BackupFolderUUID,
                BackupPlanUUID = this.BackupPlanUUID,
                ComputerOSType = this.ComputerOSType,
                CreationDateUtc = this.CreationDateUtc,
                IsComplete = this.IsComplete,
                BackupPlanJSON = this.BackupPlanJSON,
                Arq5BucketXML = this.Arq5BucketXML,
                BackupRecordErrors = new List<BackupRecordError>(this.BackupRecordErrors),
                LocalPath = this.LocalPath,
                LocalMountPoint = this.LocalMountPoint,
                DiskIdentifier = this.DiskIdentifier,
                VolumeName = this.VolumeName,
                StorageClass = this.StorageClass,
                CopiedFromSnapshot = this.CopiedFromSnapshot,
                CopiedFromCommit = this.CopiedFromCommit,
                Node = this.Node,
                NodeTreeVersion = this.NodeTreeVersion,
                Arq5TreeBlobKey = this.Arq5TreeBlobKey,
                VaultName = this.VaultName,
                Archived = this.Archived,
            };
        }

        // Properties.

        public int Version { get; set; }
        public string ArqVersion { get; set; }
        public string BackupFolderUUID { get; set; }
        public string BackupPlanUUID { get; set; }
        public ComputerOSType ComputerOSType { get; set; }
        public DateTime CreationDateUtc { get; set; }
        public bool IsComplete { get; set; }
        public Dictionary<string, object> BackupPlanJSON { get; set; }
        public string Arq5BucketXML { get; set; }
        public List<BackupRecordError> BackupRecordErrors { get; set; }
        public string LocalPath { get; set; }
        public string LocalMountPoint { get; set; }
        public string DiskIdentifier { get; set; }
        public string VolumeName { get; set; }
        public string StorageClass { get; set; }
        public bool CopiedFromSnapshot { get; set; }
        public bool CopiedFromCommit { get; set; }
        public Node Node { get; set; }
        public int NodeTreeVersion { get; set; }
        // "arq 5" properties...
        public BlobKey Arq5TreeBlobKey { get; set; }
        public string VaultName { get; set; }
        public bool Archived { get; set; }

        /// <summary>
        /// Recomputed on each call from the current plan UUID, folder UUID and creation date, so
        /// changing any of them changes the path.
        /// </summary>
        public string RelativePath()
        {
            return RelativePathFor(BackupPlanUUID, BackupFolderUUID, CreationDateUtc);
        }

        /// <summary>
        /// Returns the highest Severity by the enum's ordering, starting from Unclassified. A null
        /// or empty error list therefore yields Unclassified.
        /// </summary>
        public ActivityErrorSeverity MaxErrorSeverity()
        {
            ActivityErrorSeverity max = ActivityErrorSeverity.Unclassified;
            if (BackupRecordErrors != null)
            {
                foreach (BackupRecordError err in BackupRecordErrors)
                {
                    if (err.Severity > max)
                    {
                        max = err.Severity;
                    }
                }
            }
            return max;
        }

        /// <summary>
        /// Keys written through SetIfNotNil are left out when their value is null. Keys such as
        /// backupFolderUUID, backupPlanUUID and storageClass are always written, even when null.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret["version"] = Version;
            Dictionaries.SetIfNotNil(ret, "arqVersion", ArqVersion);
            ret["backupFolderUUID"] = BackupFolderUUID;
            ret["backupPlanUUID"] = BackupPlanUUID;
            ret["computerOSType"] = (int)ComputerOSType;
            Dictionaries.SetDate(ret, "creationDate", CreationDateUtc);
            ret["isComplete"] = IsComplete;
            Dictionaries.SetIfNotNil(ret, "backupPlanJSON", BackupPlanJSON);
            Dictionaries.SetIfNotNil(ret, "arq5BucketXML", Arq5BucketXML);
            List<Dictionary<string, object>> sBackupRecordErrors = new List<Dictionary<string, object>>();
            foreach (BackupRecordError err in BackupRecordErrors)
            {
                sBackupRecordErrors.Add(err.ToJSON());
            }
            ret["backupRecordErrors"] = sBackupRecordErrors;
            Dictionaries.SetIfNotNil(ret, "localPath", LocalPath);
            Dictionaries.SetIfNotNil(ret, "localMountPoint", LocalMountPoint);
            Dictionaries.SetIfNotNil(ret, "diskIdentifier", DiskIdentifier);
            Dictionaries.SetIfNotNil(ret, "volumeName", VolumeName);
            ret["storageClass"] = StorageClass;
            ret["copiedFromSnapshot"] = CopiedFromSnapshot;
            ret["copiedFromCommit"] = CopiedFromCommit;
            if (Node != null)
            {
                ret["node"] = Node.ToJSON();
            }
            ret["nodeTreeVersion"] = NodeTreeVersion;
            if (Arq5TreeBlobKey != null)
            {
                ret["arq5TreeBlobKey"] = Arq5TreeBlobKey.ToJSON();
            }
            Dictionaries.SetIfNotNil(ret, "vaultName", VaultName);
            ret["archived"] = Archived;
            // relativePath is output only; the JObject constructor never reads it back.
            ret["relativePath"] = RelativePath();
            return ret;
        }
    }
}
