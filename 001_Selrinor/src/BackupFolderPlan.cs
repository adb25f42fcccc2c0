/*
 * Holds one backup folder plan: which local folder or drives to back up and which paths to leave
 * out. Two factory methods build preset plans. The JObject constructor reads a plan and ToJSON
 * writes it back under the same camelCase keys, so a plan can make a round trip. Copy gives a plan
 * whose lists can be changed without touching the source. The all-drives exclusion list is built
 * on top of the user-data list.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;

namespace Selrinor
{
    /// <summary>
    /// Every property is public and settable. The parameterless constructor leaves all of them null
    /// or false, so callers must fill the lists before Copy or ToJSON uses them.
    /// </summary>
    public class BackupFolderPlan
    {
        public string BackupFolderUUID { get; set; }
        public string Name { get; set; }
        public bool SkipDuringBackup { get; set; }
        public bool SkipIfNotMounted { get; set; }

        public List<string> IgnoredRelativePaths { get; set; }

        public List<string> WildcardExcludeRules { get; set; }
        public List<string> RegexExcludeRules { get; set; }
        /// <summary>
        /// Each excluded drive is a loose string-keyed dictionary rather than a typed object. It is
        /// read with ToObject and copied one dictionary at a time in Copy.
        /// </summary>
        public List<Dictionary<string, object>>  ExcludedDrives { get; set; }
        public string BlobStorageClass { get; set; }
        public bool AllDrives { get; set; }
        public bool UseDiskIdentifier { get; set; }
        public string LocalPath { get; set; }
        public string LocalMountPoint { get; set; }
        public string VaultName { get; set; }
        public DateTime? VaultCreatedDateUtc { get; set; }
        public DateTime? PlistDeletedDateUtc { get; set; }
        public string DiskIdentifier { get; set; }
        public string RelativePath { get; set; }


        /// <summary>
        /// Each call draws a fresh random UUID, so two calls give two distinct plans. LocalPath is
        /// LocalMountPoint joined to RelativePath: "/C" + "/Users" gives "/C/Users".
        /// </summary>
        public static BackupFolderPlan NewWithUserDataDefaults()
        {
            BackupFolderPlan folderPlan = new BackupFolderPlan();
            folderPlan.BackupFolderUUID = Strings.StringWithRandomUUID();
            folderPlan.Name = "All User Data";
            folderPlan.SkipDuringBackup = false;
            folderPlan.SkipIfNotMounted = false;
            folderPlan.IgnoredRelativePaths = new List<string>();

            // A new list is built on each call, so plans made by separate calls never share one
            // rule list.
            folderPlan.WildcardExcludeRules = UserDataWildcardExcludeRules();


            folderPlan.RegexExcludeRules = new List<string>();
            folderPlan.ExcludedDrives = new List<Dictionary<string, object>>();
            folderPlan.BlobStorageClass = "STANDARD";
            folderPlan.UseDiskIdentifier = false;
            // With AllDrives false, the plan covers only the path set below.
            folderPlan.AllDrives = false;

            folderPlan.LocalPath = "/C/Users";
            folderPlan.LocalMountPoint = "/C";
            folderPlan.DiskIdentifier = "ROOT";
            folderPlan.RelativePath = "/Users";

            return folderPlan;
        }

        /// <summary>
        /// Unlike the user-data preset, this leaves LocalPath, LocalMountPoint, DiskIdentifier and
        /// RelativePath null. AllDrives true takes the place of a single path.
        /// </summary>
        public static BackupFolderPlan NewWithDefaults()
        {
            BackupFolderPlan folderPlan = new BackupFolderPlan();
            folderPlan.BackupFolderUUID = Strings.StringWithRandomUUID();
            folderPlan.Name = "All Drives";
            folderPlan.SkipDuringBackup = false;
            folderPlan.SkipIfNotMounted = false;
            folderPlan.IgnoredRelativePaths = new List<string>();

            // This holds the 12 user-data rules plus 11 system paths under /C, 23 rules in all.
            folderPlan.WildcardExcludeRules = AllDrivesWildcardExcludeRules();

            folderPlan.RegexExcludeRules = new List<string>();
            folderPlan.ExcludedDrives = new List<Dictionary<string, object>>();
            folderPlan.BlobStorageClass = "STANDARD";
            folderPlan.UseDiskIdentifier = false;
            folderPlan.AllDrives = true;

            return folderPlan;
        }

        /// <summary>
        /// The key names match those ToJSON writes. All fields except excludedDrives go through the
        /// JObjects helpers.
        /// </summary>
        public BackupFolderPlan(JObject theJSON)
        {
            BackupFolderUUID = JObjects.StringValue(theJSON, "backupFolderUUID");
            Name = JObjects.StringValue(theJSON, "name");
            SkipDuringBackup = JObjects.BoolValue(theJSON, "skipDuringBackup");
            SkipIfNotMounted = JObjects.BoolValue(theJSON, "skipIfNotMounted");
            IgnoredRelativePaths = JObjects.StringListValue(theJSON, "ignoredRelativePaths");

            WildcardExcludeRules = JObjects.StringListValue(theJSON, "wildcardExcludes");
            RegexExcludeRules = JObjects.StringListValue(theJSON, "regexExcludes");
            // The excludedDrives key must be present. The JObject indexer returns null for a
            // missing key, and calling ToObject on that null throws.
            ExcludedDrives = theJSON["excludedDrives"].ToObject<List<Dictionary<string, object>>>();
            BlobStorageClass = JObjects.StringValue(theJSON, "blobStorageClass");
            AllDrives = JObjects.BoolValue(theJSON, "allDrives");
            UseDiskIdentifier = JObjects.BoolValue(theJSON, "useDiskIdentifier");

            LocalPath = JObjects.StringValue(theJSON, "localPath");
            LocalMountPoint = JObjects.StringValue(theJSON, "localMountPoint");
            VaultName = JObjects.StringValue(theJSON, "vaultName");
            VaultCreatedDateUtc = JObjects.DateValue(theJSON, "vaultCreatedDate");
            PlistDeletedDateUtc = JObjects.DateValue(theJSON, "plistDeletedDate");
            DiskIdentifier = JObjects.StringValue(theJSON, "diskIdentifier");
            RelativePath = JObjects.StringValue(theJSON, "relativePath");
        }

        /// <summary>
        /// Used by the factories and Copy, which set every field themselves after construction.
        /// </summary>
        public BackupFolderPlan()
        {
        }

        /// <summary>
        /// Returns a dictionary rather than JSON text. The list entries are the plan's own list
        /// objects, so changing them through the dictionary changes the plan.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            Dictionary<string, object> theDictionary = new Dictionary<string, object>
            {
                { "backupFolderUUID", BackupFolderUUID },
                { "name", Name },
                { "skipDuringBackup", SkipDuringBackup },
                { "skipIfNotMounted", SkipIfNotMounted },
                { "ignoredRelativePaths", IgnoredRelativePaths },
                { "wildcardExcludes", WildcardExcludeRules },
                { "regexExcludes", RegexExcludeRules },
                { "excludedDrives", ExcludedDrives },
                { "blobStorageClass", BlobStorageClass },

                { "allDrives", AllDrives },
                { "useDiskIdentifier", UseDiskIdentifier },
            };
            // The keys in the initializer above are always added, even when their values are null.
            // These optional keys go through SetIfNotNil and SetDate instead.
            theDictionary.SetIfNotNil("localPath", LocalPath);
            theDictionary.SetIfNotNil("localMountPoint", LocalMountPoint);
            theDictionary.SetIfNotNil("vaultName", VaultName);
            theDictionary.SetDate("vaultCreatedDate", VaultCreatedDateUtc);
            theDictionary.SetDate("plistDeletedDate", PlistDeletedDateUtc);
            theDictionary.SetIfNotNil("diskIdentifier", DiskIdentifier);
            theDictionary.SetIfNotNil("relativePath", RelativePath);

            return theDictionary;
        }

        /// <summary>
        /// Keeps the same BackupFolderUUID, so the copy still names the same folder. The three
        /// string lists are new lists, but the strings inside are shared.
        /// </summary>
        public BackupFolderPlan Copy()
        {
            BackupFolderPlan theCopy = new BackupFolderPlan();
            theCopy.BackupFolderUUID = BackupFolderUUID;
            theCopy.Name = Name;
            theCopy.SkipDuringBackup = SkipDuringBackup;
            theCopy.SkipIfNotMounted = SkipIfNotMounted;
            // new List<string>(null) throws, so these lists must be non-null before copying.
            theCopy.IgnoredRelativePaths = new List<string>(IgnoredRelativePaths);
            theCopy.WildcardExcludeRules = new List<string>(WildcardExcludeRules);
            theCopy.RegexExcludeRules = new List<string>(RegexExcludeRules);
            theCopy.ExcludedDrives = new List<Dictionary<string, object>>();
            // Each drive dictionary is copied one level deep. Its keys and values are shared with
            // the source, but adding or removing entries in the copy does not affect it.
            foreach (Dictionary<string, object> excludedDrive in ExcludedDrives)
            {
                theCopy.ExcludedDrives.Add(new Dictionary<string, object>(excludedDrive));
            }
            theCopy.BlobStorageClass = BlobStorageClass;
            theCopy.AllDrives = AllDrives;
            theCopy.UseDiskIdentifier = UseDiskIdentifier;
            theCopy.LocalPath = LocalPath;
            theCopy.LocalMountPoint = LocalMountPoint;
            theCopy.VaultName = VaultName;
            theCopy.VaultCreatedDateUtc = VaultCreatedDateUtc;
            theCopy.PlistDeletedDateUtc = PlistDeletedDateUtc;
            theCopy.DiskIdentifier = DiskIdentifier;
            theCopy.RelativePath = RelativePath;

            return theCopy;
        }

        /// <summary>
        /// Starts from a fresh copy of the user-data rules, so adding the system paths never
        /// changes the shared user-data list.
        /// </summary>
        static List<string> AllDrivesWildcardExcludeRules()
        {
            List<string> rules = new List<string>(UserDataWildcardExcludeRules());
            // These entries are absolute paths under /C, while the user-data rules are bare names
            // or relative fragments.
            rules.AddRange(new List<string> { "/C/Config.Msi",
                                              "/C/hiberfil.sys",
                                              "/C/Microsoft",
                                              "/C/OneDriveTemp",
                                              "/C/pagefile.sys",
                                              "/C/Program Files",
                                              "/C/Program Files (x86)",
                                              "/C/Recovery",
                                              "/C/swapfile.sys",
                                              "/C/Windows",
                                              "/C/ProgramData/Microsoft/Search/Data"});
            return rules;
        }

        /// <summary>
        /// Builds a new list on every call, which lets callers change their copy freely.
        /// </summary>
        static List<string> UserDataWildcardExcludeRules()
        {
            return new List<string> { "$RECYCLE.BIN",
                                   "System Volume Information",
                                   "temp",
                                   "LocalCache",
                                   "Cache",
                                   "Logs",
                                   "node_modules",
                                   "iTunes/iTunes Media/Downloads",
                                   "iTunes/iTunes Media/Podcasts",
                                   "iTunes/Album Artwork",
                                   "AppData/Local/Google/Chrome/User Data/Default/Code Cache",
                                   "AppData/Local/Microsoft/WindowsApps"};
        }

    }
}
