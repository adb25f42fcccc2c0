// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project: storage locations. A folder location is the folder itself; a cloud
// location is a bucket the stand-in has been given or has created, kept as a folder under
// <data dir>/cloud/<service>/<account>/<bucket>. An account's secret is the one it was first
// given with; another one is refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Agent
	{
		private void RegisterStorageHandlers()
		{
			Register("POST", "/api/v1/addFolderStorageLocationWithPath", r => AddFolderLocation(Required(r, "path"), JObjects.StringValue(r.Params, "name")));
			Register("POST", "/api/v1/addFolderStorageLocationWithDiskIdentifierAndRelativePath", r => {
				string diskIdentifier = Required(r, "diskIdentifier");
				JObject volume = Volumes().FirstOrDefault(v => v.Value<string>("diskIdentifier") == diskIdentifier);
				if (volume == null) {
					throw AgentError.NotFound("volume " + diskIdentifier);
				}
				return AddFolderLocation(JoinPath(volume.Value<string>("mountPoint"), JObjects.StringValue(r.Params, "relativePath") ?? ""), JObjects.StringValue(r.Params, "name"));
			});
			Register("POST", "/api/v1/addS3StorageLocation", r => AddS3Location(r, ProviderType.S3, "s3.amazonaws.com", JObjects.StringValue(r.Params, "regionName")));
			Register("POST", "/api/v1/addWasabiStorageLocation", r => AddS3Location(r, ProviderType.WASABI, "s3.wasabisys.com", JObjects.StringValue(r.Params, "regionName")));
			Register("POST", "/api/v1/addFilebaseStorageLocation", r => AddS3Location(r, ProviderType.FILEBASE, "s3.filebase.com", null));
			Register("POST", "/api/v1/addMegaS4StorageLocation", r => AddS3Location(r, ProviderType.MEGAS4, Host(Required(r, "endpoint")), null));
			Register("POST", "/api/v1/addStorjStorageLocation", r => AddS3Location(r, ProviderType.STORJ, Host(Required(r, "endpoint")), null));
			Register("POST", "/api/v1/addS3CompatibleStorageLocation", r => {
				r.Params["createBucket"] = false;
				return AddS3Location(r, ProviderType.S3_COMPATIBLE, Host(Required(r, "serverURL")), JObjects.StringValue(r.Params, "region"), Required(r, "serverURL"));
			});
			Register("POST", "/api/v1/addB2StorageLocation", r => AddCloudLocation(ProviderType.B2, "b2", Required(r, "keyId"), Required(r, "applicationKey"), true,
				Required(r, "bucketName"), JObjects.BoolValue(r.Params, "createBucket"), new JObject { ["username"] = r.Params["keyId"] }));
			Register("POST", "/api/v1/addGCSStorageLocation", r => AddCloudLocation(ProviderType.GOOGLE_CLOUD_STORAGE, "gcs", Required(r, "projectNumber"), Required(r, "refreshToken"), false,
				Required(r, "bucketName"), JObjects.BoolValue(r.Params, "createBucket"), new JObject { ["username"] = r.Params["emailAddress"], ["regionName"] = r.Params["regionName"] }));
			Register("POST", "/api/v1/addGoogleDriveStorageLocation", r => {
				bool appData = JObjects.BoolValue(r.Params, "useAppData");
				return AddCloudLocation(ProviderType.GOOGLE_DRIVE, "googledrive", JObjects.StringValue(r.Params, "emailAddress") ?? "default", Required(r, "refreshToken"), false,
					appData ? "appDataFolder" : "My Drive", true, new JObject { ["username"] = r.Params["emailAddress"], ["path"] = appData ? "/me/appDataFolder" : "/" });
			});
			Register("POST", "/api/v1/addDropboxStorageLocation", r => AddCloudLocation(ProviderType.DROPBOX, "dropbox", "default", Required(r, "secret"), false, "Dropbox", true, new JObject { ["path"] = "/" }));
			Register("POST", "/api/v1/addAmazonDriveStorageLocation", r => AddCloudLocation("amazondrive", "amazondrive", "default", Required(r, "refreshToken"), false, "Amazon Drive", true, new JObject { ["path"] = "/" }));
			Register("POST", "/api/v1/addMSGraphStorageLocation", r => {
				string provider = JObjects.BoolValue(r.Params, "isSharePoint") ? ProviderType.SHARE_POINT : ProviderType.ONE_DRIVE;
				return AddCloudLocation(provider, provider, "default", Required(r, "refreshToken"), false, provider, true, new JObject { ["path"] = "/" });
			});
			Register("POST", "/api/v1/addPCloudStorageLocation", r => AddCloudLocation(ProviderType.PCLOUD, "pcloud", Required(r, "hostname"), Required(r, "secret"), false, "pCloud", true,
				new JObject { ["hostname"] = r.Params["hostname"], ["path"] = "/" }));
			Register("POST", "/api/v1/addSFTPStorageLocation", r => {
				bool usePassword = JObjects.BoolValue(r.Params, "usePassword");
				string account = Required(r, "username") + "@" + Required(r, "hostname") + ":" + JObjects.LongValue(r.Params, "port");
				string path = JObjects.StringValue(r.Params, "initialPath") ?? "/";
				return AddCloudLocation(ProviderType.SFTP, "sftp", account, usePassword ? Required(r, "password") : Required(r, "privateKeyFile"), usePassword,
					path.Trim('/').Replace('/', '_'), true, new JObject {
						["hostname"] = r.Params["hostname"], ["port"] = r.Params["port"], ["username"] = r.Params["username"], ["useSSL"] = false,
						["hasPassword"] = usePassword, ["privateKeyPath"] = r.Params["privateKeyFile"],
						["hasPrivateKeyPassphrase"] = JObjects.StringValue(r.Params, "privateKeyPassphrase") != null, ["path"] = path
					});
			});

			Register("POST", "/api/v1/updateS3CompatibleStorageLocation", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				string service = Host(Required(r, "serverURL")), account = Required(r, "accessKeyId"), secret = Required(r, "secretAccessKey"), bucket = Required(r, "bucketName");
				CheckAccount(service, account, secret, true);
				string root = Path.Combine(_dataDir, "cloud", Escaped(service), Escaped(account), Escaped(bucket));
				if (!Directory.Exists(root)) {
					throw AgentError.NotFound("bucket " + bucket);
				}
				lock (_lock) {
					sl.Root = root;
					sl.Secret = secret;
					SetServer(sl.JSON, Required(r, "serverURL"));
					sl.JSON["regionName"] = r.Params["region"];
					sl.JSON["username"] = account;
					sl.JSON["path"] = "/" + bucket;
				}
				LocationWasModified(sl);
				return Copy(sl.JSON);
			});
			Register("POST", "/api/v1/itemsByNameAtStorageLocation", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				DirectoryInfo dir = new DirectoryInfo(BackupStore.NativePath(sl.Root, Required(r, "relativePath")));
				if (!dir.Exists) {
					throw AgentError.NotFound(JObjects.StringValue(r.Params, "relativePath"));
				}
				JObject items = new JObject();
				foreach (FileSystemInfo info in dir.GetFileSystemInfos()) {
					items[info.Name] = new JObject { ["isDirectory"] = info is DirectoryInfo, ["size"] = info is FileInfo ? ((FileInfo)info).Length : 0 };
				}
				return new JObject { ["itemsByName"] = items };
			});
			Register("POST", "/api/v1/b2Buckets", r => new JArray(Buckets("b2", Required(r, "keyId"), Required(r, "applicationKey"), true)
				.Select(b => new JObject { ["bucketName"] = b, ["bucketId"] = b, ["bucketType"] = "allPrivate" })));
			Register("POST", "/api/v1/s3BucketNames", r => new JArray(Buckets(Host(Required(r, "url")), Required(r, "accessKeyId"), Required(r, "secretAccessKey"), true)));
			Register("POST", "/api/v1/gcsBuckets", r => new JArray(Buckets("gcs", Required(r, "projectNumber"), Required(r, "refreshToken"), false).Select(b => new JObject { ["name"] = b })));
			Register("POST", "/api/v1/googleSharedDrives", r => new JArray(Buckets("googledrive", Required(r, "emailAddress"), Required(r, "refreshToken"), false)
				.Where(b => b != "appDataFolder" && b != "My Drive").Select(b => new JObject { ["id"] = b, ["name"] = b })));

			Register("POST", "/api/v1/storageLocations/updateName", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationDbId"));
				lock (_lock) {
					sl.JSON["name"] = Required(r, "name");
				}
				LocationWasModified(sl);
				return null;
			});
			Register("POST", "/api/v1/storageLocations/updateCredentials", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				lock (_lock) {
					foreach (string key in new[] { "username", "hostname", "port", "path", "privateKeyPath" }) {
						if (r.Params[key] != null) {
							sl.JSON[key] = r.Params[key];
						}
					}
					if (r.Params["password"] != null) {
						sl.Secret = JObjects.StringValue(r.Params, "password");
						sl.JSON["hasPassword"] = true;
					}
					if (r.Params["privateKeyPassphrase"] != null) {
						sl.JSON["hasPrivateKeyPassphrase"] = true;
					}
				}
				LocationWasModified(sl);
				return null;
			});
			Register("DELETE", "/api/v1/storageLocations/*", r => {
				StoredLocation sl = Location(long.Parse(r.Args[0]));
				lock (_lock) {
					StoredPlan user = _state.BackupPlans.FirstOrDefault(p => JObjects.LongValue(p.JSON, "storageLocationId") == sl.Id);
					if (user != null) {
						throw new AgentError(-1, "The backup plan \"" + JObjects.StringValue(user.JSON, "name") + "\" uses this storage location. Remove the plan first.");
					}
					_state.StorageLocations.Remove(sl);
					sl.JSON["active"] = false;
				}
				LocationWasModified(sl);
				return null;
			});
			Register("POST", "/api/v1/storageLocations/setDualStackHostname", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				lock (_lock) {
					sl.DualStackHostname = JObjects.BoolValue(r.Params, "dualStackHostname");
				}
				Save();
				return null;
			});
			// The stand-in keeps no cache of a storage location; there is nothing to clear.
			Register("POST", "/api/v1/storageLocations/clearCache", r => {
				Location(JObjects.LongValue(r.Params, "storageLocationId"));
				return null;
			});
			Register("POST", "/api/v1/storageLocations/isObjectLockEnabled", r => {
				Location(JObjects.LongValue(r.Params, "storageLocationId"));
				return new JObject { ["objectLockEnabled"] = false };
			});
			Register("POST", "/api/v1/oauthTokenIsValidForStorageLocationDbId", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationDbId"));
				if (Directory.Exists(sl.Root)) {
					return new JObject { ["isValid"] = true };
				}
				return new JObject { ["isValid"] = false, ["storageLocationError"] = JObject.FromObject(new FError(ERROR_DOMAIN, FError.ERROR_NOT_FOUND, sl.Root + " not found").ToJSON()) };
			});
			Register("GET", "/api/v1/backupSummariesByBackupSetUUID", r => {
				StoredLocation sl = Location(JObjects.LongValue(r.Params, "storageLocationId"));
				JObject ret = new JObject();
				foreach (string uuid in BackupStore.SetUUIDs(sl.Root)) {
					JObject set = BackupStore.ReadSet(sl.Root, uuid);
					set.Remove("backupPlanJSON");
					set.Remove("encryptionCheck");
					ret[uuid] = set;
				}
				return ret;
			});
		}

		private StoredLocation Location(long theId)
		{
			lock (_lock) {
				StoredLocation ret = _state.StorageLocations.FirstOrDefault(l => l.Id == theId);
				if (ret == null) {
					throw AgentError.NotFound("storage location " + theId);
				}
				return ret;
			}
		}

		private void LocationWasModified(StoredLocation theLocation)
		{
			Save();
			Push("arqServerStorageLocationWasModified", new JObject { ["storageLocation"] = Copy(theLocation.JSON) });
		}

		private JObject AddFolderLocation(string thePath, string theName)
		{
			string root = NativePath(thePath);
			try {
				Directory.CreateDirectory(root);
			} catch (Exception e) {
				throw new AgentError(-1, "Cannot use " + thePath + ": " + e.Message);
			}
			return AddLocation(new JObject {
				["name"] = string.IsNullOrEmpty(theName) ? Strings.GetLastPathComponent(thePath) : theName,
				["providerType"] = ProviderType.FOLDER, ["useSSL"] = false, ["hasPassword"] = false, ["path"] = thePath
			}, root, null);
		}

		private JObject AddS3Location(Request theReq, string theProvider, string theService, string theRegion, string theServerURL = null)
		{
			JObject fields = new JObject { ["hostname"] = theService, ["username"] = theReq.Params["accessKeyId"] };
			if (theRegion != null) {
				fields["regionName"] = theRegion;
			}
			if (theServerURL != null) {
				SetServer(fields, theServerURL);
			}
			return AddCloudLocation(theProvider, theService, Required(theReq, "accessKeyId"), Required(theReq, "secretAccessKey"), true,
				Required(theReq, "bucketName"), JObjects.BoolValue(theReq.Params, "createBucket"), fields);
		}

		private JObject AddCloudLocation(string theProvider, string theService, string theAccount, string theSecret, bool theCheckSecret, string theBucket, bool theCreate, JObject theFields)
		{
			CheckAccount(theService, theAccount, theSecret, theCheckSecret);
			string root = Path.Combine(_dataDir, "cloud", Escaped(theService), Escaped(theAccount), Escaped(theBucket));
			if (!Directory.Exists(root)) {
				if (!theCreate) {
					throw AgentError.NotFound("bucket " + theBucket);
				}
				Directory.CreateDirectory(root);
			}
			JObject sl = new JObject { ["name"] = theBucket, ["providerType"] = theProvider, ["useSSL"] = true, ["hasPassword"] = true, ["path"] = "/" + theBucket };
			foreach (JProperty p in theFields.Properties().Where(p => p.Value.Type != JTokenType.Null)) {
				sl[p.Name] = p.Value;
			}
			return AddLocation(sl, root, theSecret);
		}

		private JObject AddLocation(JObject theJSON, string theRoot, string theSecret)
		{
			JObject sl = new JObject { ["id"] = NewId(), ["active"] = true, ["managed"] = false, ["planType"] = null, ["hasPrivateKeyPassphrase"] = false };
			sl.Merge(theJSON);
			lock (_lock) {
				_state.StorageLocations.Add(new StoredLocation { JSON = sl, Root = theRoot, Secret = theSecret });
			}
			Save();
			Push("arqServerStorageLocationWasAdded", new JObject { ["storageLocation"] = Copy(sl) });
			return Copy(sl);
		}

		private void CheckAccount(string theService, string theAccount, string theSecret, bool theCheckSecret)
		{
			if (!theCheckSecret) {
				return;
			}
			string key = theService + "/" + theAccount;
			lock (_lock) {
				string known;
				if (_state.CloudSecrets.TryGetValue(key, out known) && known != theSecret) {
					throw new AgentError(403, "The secret key does not match the one given for " + theAccount + ".");
				}
				_state.CloudSecrets[key] = theSecret;
			}
			Save();
		}

		private List<string> Buckets(string theService, string theAccount, string theSecret, bool theCheckSecret)
		{
			CheckAccount(theService, theAccount, theSecret, theCheckSecret);
			string dir = Path.Combine(_dataDir, "cloud", Escaped(theService), Escaped(theAccount));
			return Directory.Exists(dir) ? Directory.GetDirectories(dir).Select(d => Uri.UnescapeDataString(Path.GetFileName(d))).OrderBy(n => n).ToList() : new List<string>();
		}

		private static string Escaped(string theName)
		{
			return Uri.EscapeDataString(theName);
		}

		private static string Host(string theURL)
		{
			return URL(theURL).Host;
		}

		private static Uri URL(string theURL)
		{
			Uri uri;
			if (!Uri.TryCreate(theURL.Contains("://") ? theURL : "https://" + theURL, UriKind.Absolute, out uri)) {
				throw new AgentError(-1, "invalid URL " + theURL);
			}
			return uri;
		}

		// hostname, port (where the URL names one) and useSSL as a server URL gives them.
		private static void SetServer(JObject theJSON, string theURL)
		{
			Uri uri = URL(theURL);
			theJSON["hostname"] = uri.Host;
			theJSON["useSSL"] = uri.Scheme == Uri.UriSchemeHttps;
			theJSON.Remove("port");
			if (!uri.IsDefaultPort) {
				theJSON["port"] = uri.Port;
			}
		}
	}
}
