/*
 * Holds one storage destination's settings as a flat set of properties. They are filled from a
 * JSON object or by setters, and ToJSON writes them back under the same keys. Optional settings
 * are read only when their key is present and written only when non-null, so a missing setting
 * stays missing on a round trip. No password or passphrase value is stored, only flags saying
 * whether one exists. Three display helpers turn ProviderType, Hostname and RegionName into
 * user-facing text, and each of them needs ProviderType to be set.
 */
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace Selrinor {
    public class StorageLocation {
        public StorageLocation() {}
        public bool Active { get; set; }
        public bool Managed { get; set; }
        public string Name { get; set; }
        public string PlanType { get; set; }
        public string ProviderType { get; set; }

        // Optional
        public long?   DbId { get; set; }
        /// <summary>
        /// RegionDescription and ProviderTypeDisplayName read this for S3, to tell hosts ending in
        /// .amazonaws.com from all others.
        /// </summary>
        public string  Hostname { get; set; }
        /// <summary>
        /// Nullable, so an absent port is distinct from 0, and it is omitted from ToJSON when
        /// unset.
        /// </summary>
        public long?   Port { get; set; }
        public bool    UseSSL { get; set; }
        public string  Username { get; set; }
        public bool    HasPassword { get; set; }
        public string  PrivateKeyPath { get; set; }
        public bool    HasPrivateKeyPassphrase { get; set; }
        public string  OauthClientName { get; set; }
        public string  RegionName { get; set; }
        public string  Path { get; set; }

        /// <summary>
        /// The keys active, name, planType, providerType, useSSL, hasPassword and
        /// hasPrivateKeyPassphrase are read with no presence check. The other keys are guarded by
        /// ContainsKey or read through JObjects helpers. The displayDescription key that ToJSON
        /// adds is never read back.
        /// </summary>
        public StorageLocation(JObject theJSON) {
            if (theJSON.ContainsKey("id")) {
                DbId = theJSON["id"].Value<long>();
            }
            Active = theJSON["active"].Value<bool>();
            Managed = JObjects.BoolValue(theJSON, "managed");
            Name = theJSON["name"].Value<string>();
            PlanType = theJSON["planType"].Value<string>();
            ProviderType = theJSON["providerType"].Value<string>();
            if (theJSON.ContainsKey("hostname")) {
                Hostname = theJSON["hostname"].Value<string>();
            }
            if (theJSON.ContainsKey("port")) {
                Port = theJSON["port"].Value<long>();
            }
            UseSSL = theJSON["useSSL"].Value<bool>();
            if (theJSON.ContainsKey("username")) {
                Username = theJSON["username"].Value<string>();
            }
            HasPassword = theJSON["hasPassword"].Value<bool>();
            if (theJSON.ContainsKey("privateKeyPath")) {
                PrivateKeyPath = theJSON["privateKeyPath"].Value<string>();
            }
            HasPrivateKeyPassphrase = theJSON["hasPrivateKeyPassphrase"].Value<bool>();
            OauthClientName = JObjects.StringValue(theJSON, "oauthClientName");
            if (theJSON.ContainsKey("regionName")) {
                RegionName = theJSON["regionName"].Value<string>();
            }
            if (theJSON.ContainsKey("path")) {
                Path = theJSON["path"].Value<string>();
            }
        }

        /// <summary>
        /// The table is rebuilt on every read and matched case-sensitively against the raw
        /// ProviderType. Every provider except arqpremium gets ':' and Path appended. For example,
        /// sftp with Path /backups gives SFTP:/backups, an unknown provider gives 'unknown storage
        /// location type:/backups', and a null Path leaves a trailing colon.
        /// </summary>
        public string DisplayDescription {
            get {
                Dictionary<string, string> storageProviderNamesByInternalStorageProviderName = new Dictionary<string, string>() {
                    { "arqpremium", "Selrinor Cloud Storage" },
                    { "amazondrive", "Amazon Drive" },
                    { "s3", "S3" },
                    { "b2", "B2" },
                    { "dropbox", "Dropbox" },
                    { "googledrive", "Google Drive" },
                    { "googlecloudstorage", "Google Cloud Storage" },
                    { "onedrive", "OneDrive" },
                    { "sharepoint", "SharePoint" },
                    { "wasabi", "Wasabi" },
                    { "s3compatible", "S3-Compatible" },
                    { "sftp", "SFTP" },
                    { "folder", "Local" },
                    { "smb", "SMB" },
                    { "pcloud", "pCloud" }
                };
                string result = "unknown storage location type";
                if (storageProviderNamesByInternalStorageProviderName.ContainsKey(ProviderType)) {
                    result = storageProviderNamesByInternalStorageProviderName[ProviderType];
                }
                if (!ProviderType.Equals("arqpremium")) {
                    result = result + ":" + Path;
                }
                return result;
            }
        }

        /// <summary>
        /// Null optional values are left out, while active, managed, useSSL and the two Has flags
        /// are always written. DisplayDescription is computed here too, so ToJSON, like
        /// DisplayDescription, needs a non-null ProviderType.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            Dictionary<string, object> ret = new Dictionary<string, object>();
            if (DbId != null) {
                ret.Add("id", DbId.Value);
            }
            ret.Add("active", Active);
            ret["managed"] = Managed;
            if (Name != null) {
                ret.Add("name", Name);
            }
            if (PlanType != null) {
                ret.Add("planType", PlanType);
            }
            if (ProviderType != null) {
                ret.Add("providerType", ProviderType);
            }
            if (Hostname != null) {
                ret.Add("hostname", Hostname);
            }
            if (Port != null) {
                ret.Add("port", Port.Value);
            }
            ret.Add("useSSL", UseSSL);
            if (Username != null) {
                ret.Add("username", Username);
            }
            ret.Add("hasPassword", HasPassword);
            if (PrivateKeyPath != null) {
                ret.Add("privateKeyPath", PrivateKeyPath);
            }
            ret.Add("hasPrivateKeyPassphrase", HasPrivateKeyPassphrase);
            if (OauthClientName != null) {
                ret["oauthClientName"] = OauthClientName;
            }
            if (RegionName != null) {
                ret.Add("regionName", RegionName);
            }
            if (Path != null) {
                ret.Add("path", Path);
            }
            ret.Add("displayDescription", DisplayDescription);
            return ret;
        }

        /// <summary>
        /// The provider checks are separate ifs, not else-if. Each matching case only sets
        /// description, and anything still null falls back to the raw RegionName; for example, an
        /// ARQ_PREMIUM region not in the list, such as 'US-WEST1', is shown unchanged. ARQ_PREMIUM
        /// needs RegionName set and S3 needs Hostname set, since both are dereferenced.
        /// </summary>
        public string RegionDescription() {
            string description = null;
            // Selrinor.ProviderType is fully qualified because, inside this class, the property of
            // the same name hides the type.
            if (ProviderType.Equals(Selrinor.ProviderType.ARQ_PREMIUM)) {
                if (RegionName.Equals("US-EAST1")) {
                    description = "US (South Carolina)";
                }
                else if (RegionName.Equals("US-CENTRAL1")) {
                    description = "US (Iowa)";
                }
                else if (RegionName.Equals("EUROPE-NORTH1")) {
                    description = "Finland";
                }
                else if (RegionName.Equals("EUROPE-WEST1")) {
                    description = "Belgium";
                }
                else if (RegionName.Equals("EUROPE-WEST4")) {
                    description = "Netherlands";
                }
                else if (RegionName.Equals("ASIA-SOUTHEAST1")) {
                    description = "Singapore";
                }
                else if (RegionName.Equals("ASIA-EAST1")) {
                    description = "Taiwan";
                }
            }
            // Only S3 on an .amazonaws.com host uses the AWS region table; other S3 hosts fall
            // through to RegionName.
            if (ProviderType.Equals(Selrinor.ProviderType.S3) && Hostname.EndsWith(".amazonaws.com")) {
                description = AWSRegion.GetAWSRegionWithName(RegionName).DisplayName;
            }
            if (ProviderType.Equals(Selrinor.ProviderType.WASABI)) {
                // For Wasabi, the text is the ToString of the looked-up region.
                description = WasabiRegion.GetWasabiRegionWithName(RegionName).ToString();
            }
            if (description == null) {
                description = RegionName;
            }
            return description;
        }

        /// <summary>
        /// The first matching constant wins, and unmatched providers keep the fallback text. S3
        /// splits on the hostname: a host ending in .amazonaws.com gives AWS, a host such as
        /// bucket.example.com gives S3-Compatible, and a null Hostname throws.
        /// </summary>
        public string ProviderTypeDisplayName() {
            string ret = "unknown storage location type";
            if (ProviderType.Equals(Selrinor.ProviderType.ARQ_PREMIUM)) {
                ret = "Selrinor Cloud Storage";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.S3)) {
                if (Hostname.EndsWith(".amazonaws.com")) {
                    ret = "AWS";
                }
                else {
                    ret = "S3-Compatible";
                }
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.B2)) {
                ret = "B2";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.DROPBOX)) {
                ret = "Dropbox";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.GOOGLE_DRIVE)) {
                ret = "Google Drive";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.GOOGLE_CLOUD_STORAGE)) {
                ret = "Google Cloud Storage";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.ONE_DRIVE)) {
                ret = "OneDrive";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.SHARE_POINT)) {
                ret = "SharePoint";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.PCLOUD)) {
                ret = "pCloud";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.WASABI)) {
                ret = "Wasabi";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.FILEBASE)) {
                ret = "Filebase";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.MEGAS4)) {
                ret = "Mega S4";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.STORJ)) {
                ret = "Storj";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.S3_COMPATIBLE)) {
                ret = "S3-Compatible";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.SFTP)) {
                ret = "SFTP";
            }
            else if (ProviderType.Equals(Selrinor.ProviderType.FOLDER)) {
                ret = "Folder";
            }
            return ret;
        }

        /// <summary>
        /// Returns Name alone, which is null when it was never set.
        /// </summary>
        public override string ToString() {
            return Name;
        }
    }
}
