// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project: log-in, licence (always refused), settings, network volumes, and what
// the folder pickers and plan editor ask about this machine.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Xml;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public partial class Agent
	{
		private void RegisterSettingsHandlers()
		{
			Register("POST", "/api/v1/login", r => new JObject());
			Register("GET", "/api/v1/combinedInfo", r => {
				lock (_lock) {
					return new JObject {
						["logLevel"] = _state.LogLevel,
						["appInfo"] = new JObject { ["appVersion"] = AppVersion(), ["computerName"] = Environment.MachineName, ["userName"] = Environment.UserName },
						["arqLicenseResult"] = new JObject { ["error"] = JObject.FromObject(new FError(ERROR_DOMAIN, FError.ERROR_NOT_FOUND, "no licence").ToJSON()) },
						["storageLocationsResult"] = new JObject { ["storageLocations"] = new JArray(_state.StorageLocations.Select(l => l.JSON.DeepClone())) },
						["latestBackupActivities"] = new JObject { ["latestActivities"] = new JArray(LatestBackupActivities().Select(a => a.DeepClone())) },
						["allBackupsResult"] = new JObject { ["allBackups"] = new JArray(_state.BackupPlans.Select(p => p.JSON.DeepClone())) }
					};
				}
			});

			// Licences, trials and premium accounts: this stand-in has no licence server, makes no key
			// and accepts none.
			foreach (string uri in new[] { "refreshLicense", "deactivateLicense", "licenseInfo", "lastIncludedVersion", "activateSelrinor7LicenseCode",
					"activateSelrinorPremiumLicenseCode", "activateLegacyLicenseJSON", "startSelrinor7Trial", "selrinor5License", "selrinor7License/renew",
					"convertToSelrinorPremiumTrial", "accounts/emailVerificationRequired", "accounts/setPassword", "accounts/verifyPassword", "selrinorPremiumStoredSize" }) {
				Register("POST", "/api/v1/" + uri, r => { throw new AgentError(FError.ERROR_NOT_LICENSED, "The agent stand-in has no licence or account server; no licence, trial or account can be activated, checked or changed."); });
			}

			Register("GET", "/api/v1/settings", r => Settings());
			Register("PUT", "/api/v1/logLevel", r => {
				lock (_lock) {
					_state.LogLevel = JObjects.IntValue(r.Params, "logLevel");
					ApplyLogLevel();
				}
				Save();
				Push("arqServerLogLevelDidChange", new JObject { ["logLevel"] = _state.LogLevel });
				Push("arqAgentConfigDidChange", new JObject { ["arqAgentConfig"] = Settings() });
				return null;
			});
			Register("PUT", "/api/v1/autoUpdate", r => {
				lock (_lock) {
					_state.AutoUpdate = JObjects.BoolValue(r.Params, "autoUpdate");
				}
				Save();
				Push("arqAgentConfigDidChange", new JObject { ["arqAgentConfig"] = Settings() });
				return null;
			});
			Register("PUT", "/api/v1/notifyAfterExpiration", r => {
				lock (_lock) {
					_state.NotifyAfterExpiration = JObjects.BoolValue(r.Params, "notifyAfterExpiration");
				}
				Save();
				Push("arqAgentConfigDidChange", new JObject { ["arqAgentConfig"] = Settings() });
				return null;
			});
			// This request is answered under the old key (the client switches after it), later ones
			// must use the new one.
			Register("POST", "/api/v1/settings/setAppPassword", r => {
				SetAppPassword(Required(r, "newPassword"));
				Save();
				return null;
			});
			// The maker's update feed (the agent's AppcastUriBuilder.AppcastUriString): is its
			// version newer than the stand-in's?
			Register("POST", "/api/v1/appUpdate/check", r => {
				XmlDocument appcast = new XmlDocument();
				using (WebClient client = new WebClient()) {
					appcast.LoadXml(client.DownloadString("https://updates.example/download/arq5windows.xml"));
				}
				XmlAttribute version = appcast.SelectSingleNode("rss/channel/item/enclosure")?.Attributes["sparkle:version"];
				return new JObject { ["updateAvailable"] = version != null && new Version(version.Value) > new Version(AppVersion()) };
			});
			// Support is the maker's service: what is sent to it is kept in <data dir>/sent. The log
			// sent is the stand-in's activity logs.
			Register("POST", "/api/v1/settings/sendLogFile", r => {
				string log = "Reply to: " + Required(r, "emailAddress") + "\n";
				lock (_lock) {
					foreach (string file in Directory.GetFiles(Path.Combine(_dataDir, "logs")).OrderBy(f => File.GetLastWriteTimeUtc(f))) {
						log += "\n" + Path.GetFileName(file) + ":\n" + File.ReadAllText(file);
					}
				}
				Sent("log.txt", log);
				return null;
			});
			Register("POST", "/api/v1/cacheUsage/send", r => {
				JObject report;
				lock (_lock) {
					if (_cacheUsage == null) {
						throw AgentError.NotFound("cache usage report");
					}
					report = new JObject { ["emailAddress"] = Required(r, "emailAddress"), ["cacheUsage"] = _cacheUsage.DeepClone() };
				}
				return new JObject { ["result"] = "The report was sent to support (kept in " + Sent("cache-usage.json", report.ToString()) + ")." };
			});
			// The stand-in's cache is its own data folder: the report sums it up by subfolder.
			Register("POST", "/api/v1/cacheUsage/start", r => {
				JObject report = new JObject { ["finished"] = false, ["message"] = "Counting " + _dataDir };
				lock (_lock) {
					_cacheUsage = report;
				}
				new Thread(delegate () {
					foreach (DirectoryInfo dir in new DirectoryInfo(_dataDir).GetDirectories()) {
						long bytes = dir.EnumerateFiles("*", SearchOption.AllDirectories).Sum(f => f.Length);
						lock (_lock) {
							if (_cacheUsage != report) {
								return;
							}
							report[dir.Name] = bytes;
						}
					}
					lock (_lock) {
						report["finished"] = true;
						report["message"] = "Done";
					}
				}) { IsBackground = true }.Start();
				return null;
			});
			Register("GET", "/api/v1/cacheUsage/status", r => {
				lock (_lock) {
					if (_cacheUsage == null) {
						throw AgentError.NotFound("cache usage report");
					}
					return _cacheUsage.DeepClone();
				}
			});
			Register("POST", "/api/v1/cacheUsage/cancel", r => {
				lock (_lock) {
					_cacheUsage = null;
				}
				return null;
			});
			Register("POST", "/api/v1/googleOAuthCode", r => {
				lock (_lock) {
					string code = _state.GoogleOAuthCode;
					if (code == null) {
						throw AgentError.NotFound("OAuth code");
					}
					_state.GoogleOAuthCode = null;
					return new JObject { ["code"] = code };
				}
			});

			Register("GET", "/api/v1/networkVolumes", r => {
				lock (_lock) {
					return new JArray(_state.NetworkVolumes.Select(v => new JObject(v.Properties().Where(p => p.Name != "password"))));
				}
			});
			Register("POST", "/api/v1/testNetworkVolume", r => {
				TestNetworkVolume(Required(r, "uncPath"));
				return null;
			});
			Register("POST", "/api/v1/saveNetworkVolume", r => {
				string uncPath = Required(r, "uncPath");
				JObject volume = new JObject { ["uncPath"] = uncPath };
				string username = JObjects.StringValue(r.Params, "username");
				if (username != null && username.Contains("\\")) {
					volume["domain"] = username.Substring(0, username.IndexOf('\\'));
					username = username.Substring(username.IndexOf('\\') + 1);
				}
				if (username != null) {
					volume["username"] = username;
				}
				if (r.Params["password"] != null) {
					volume["password"] = r.Params["password"];
				}
				lock (_lock) {
					_state.NetworkVolumes.RemoveAll(v => v.Value<string>("uncPath") == uncPath);
					_state.NetworkVolumes.Add(volume);
				}
				Save();
				return null;
			});
			Register("POST", "/api/v1/deleteNetworkVolume", r => {
				string uncPath = Required(r, "uncPath");
				lock (_lock) {
					if (_state.NetworkVolumes.RemoveAll(v => v.Value<string>("uncPath") == uncPath) == 0) {
						throw AgentError.NotFound("network volume " + uncPath);
					}
				}
				Save();
				return null;
			});

			Register("GET", "/api/v1/computer/volumes", r => new JArray(Volumes()));
			Register("GET", "/api/v1/rootFolderNodes", r => new JArray(Volumes().Select(v => new JObject {
				["diskIdentifier"] = v["diskIdentifier"], ["mountPoint"] = v["mountPoint"], ["relativePath"] = "", ["path"] = v["mountPoint"],
				["title"] = v["name"], ["isDirectory"] = true, ["isReparsePoint"] = false, ["isCloudReparsePoint"] = false
			})));
			Register("POST", "/api/v1/folderNodesForPath", r => FolderNodes(r.Params));
			Register("GET", "/api/v1/networkInterfaces", r => new JArray(NetworkInterface.GetAllNetworkInterfaces().Select(n => new JObject {
				["bsdName"] = n.Name, ["displayName"] = n.Description, ["interfaceType"] = n.NetworkInterfaceType.ToString()
			})));
			Register("POST", "/api/v1/testEmailSettings", r => {
				SendTestEmail(r.Params);
				return null;
			});
		}

		private JObject _cacheUsage;

		private string Sent(string theName, string theText)
		{
			string path = Path.Combine(_dataDir, "sent", DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff") + "-" + theName);
			Directory.CreateDirectory(Path.GetDirectoryName(path));
			File.WriteAllText(path, theText);
			return path;
		}

		private static string AppVersion()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.ToString();
		}

		private JObject Settings()
		{
			lock (_lock) {
				return new JObject {
					["appVersion"] = AppVersion(), ["logLevel"] = _state.LogLevel, ["autoUpdate"] = _state.AutoUpdate,
					["notifyOfUpdatesAfterExpiration"] = _state.NotifyAfterExpiration, ["settingsManagedByGroup"] = false
				};
			}
		}

		// Google's OAuth page sends the browser to http://localhost:<agentRequestPort>/?code=...;
		// AuthorizeGoogleWindowController then polls googleOAuthCode for it.
		private string ReceiveOAuthRedirect(string theCode)
		{
			if (string.IsNullOrEmpty(theCode)) {
				throw new AgentError(-1, "missing code");
			}
			lock (_lock) {
				_state.GoogleOAuthCode = theCode;
			}
			return "The authorization code was received. You can close this window.";
		}

		private static void TestNetworkVolume(string theUNCPath)
		{
			string path = Path.DirectorySeparatorChar == '\\' ? theUNCPath.Replace('/', '\\') : theUNCPath.Replace('\\', '/');
			if (!Directory.Exists(path)) {
				throw new AgentError(-1, "Cannot reach " + theUNCPath);
			}
		}

		// The mounted volumes of this machine; the disk identifier is the mount point in the
		// Unix-style form the app keeps.
		private static List<JObject> Volumes()
		{
			List<JObject> ret = new List<JObject>();
			foreach (DriveInfo d in DriveInfo.GetDrives()) {
				if (!d.IsReady || !(d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable || d.DriveType == DriveType.Network)) {
					continue;
				}
				string mountPoint = UnixPath(d.RootDirectory.FullName);
				string label = string.IsNullOrEmpty(d.VolumeLabel) || d.VolumeLabel == d.Name ? mountPoint : d.VolumeLabel;
				ret.Add(new JObject {
					["diskIdentifier"] = mountPoint, ["mountPoint"] = mountPoint, ["name"] = label, ["volumeName"] = label,
					["fileSystem"] = d.DriveFormat, ["totalBytes"] = d.TotalSize, ["freeBytes"] = d.AvailableFreeSpace,
					["isRemovable"] = d.DriveType == DriveType.Removable, ["isNetwork"] = d.DriveType == DriveType.Network
				});
			}
			return ret;
		}

		private static JArray FolderNodes(JObject theParams)
		{
			string mountPoint = JObjects.StringValue(theParams, "mountPoint");
			string path = JObjects.StringValue(theParams, "path") ?? JoinPath(mountPoint, JObjects.StringValue(theParams, "relativePath") ?? "");
			if (path == null) {
				throw new AgentError(-1, "missing parameter path");
			}
			DirectoryInfo dir = new DirectoryInfo(NativePath(path));
			if (!dir.Exists) {
				throw AgentError.NotFound(path);
			}
			JArray ret = new JArray();
			try {
				foreach (FileSystemInfo info in dir.GetFileSystemInfos().OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)) {
					string childPath = JoinPath(path, info.Name);
					JObject node = new JObject { ["path"] = childPath, ["title"] = info.Name, ["isDirectory"] = info is DirectoryInfo,
						["isReparsePoint"] = (info.Attributes & FileAttributes.ReparsePoint) != 0, ["isCloudReparsePoint"] = false };
					if (mountPoint != null) {
						node["mountPoint"] = mountPoint;
						node["diskIdentifier"] = JObjects.StringValue(theParams, "diskIdentifier") ?? mountPoint;
						node["relativePath"] = childPath.Substring(Math.Min(childPath.Length, mountPoint.TrimEnd('/').Length)).TrimStart('/');
					}
					ret.Add(node);
				}
			} catch (UnauthorizedAccessException e) {
				throw new AgentError(FError.ERROR_ACCESS_DENIED, e.Message);
			}
			return ret;
		}

		// Sends a real test message through the plan's own SMTP server.
		private static void SendTestEmail(JObject theSettings)
		{
			if (!"custom".Equals(JObjects.StringValue(theSettings, "type"))) {
				throw new AgentError(FError.ERROR_NOT_LICENSED, "The agent stand-in has no account e-mail service; choose a custom SMTP server.");
			}
			try {
				using (SmtpClient client = new SmtpClient(JObjects.StringValue(theSettings, "hostname"), JObjects.IntValue(theSettings, "port"))) {
					client.Timeout = 30000;
					client.EnableSsl = !"none".Equals(JObjects.StringValue(theSettings, "connectionSecurity"));
					if (!"none".Equals(JObjects.StringValue(theSettings, "authenticationType"))) {
						client.Credentials = new System.Net.NetworkCredential(JObjects.StringValue(theSettings, "username"), JObjects.StringValue(theSettings, "password"));
					}
					string subject = JObjects.StringValue(theSettings, "subject") ?? "Test";
					client.Send(JObjects.StringValue(theSettings, "fromAddress"), JObjects.StringValue(theSettings, "toAddress"), subject, "This is a test of the backup report e-mail settings.");
				}
			} catch (Exception e) {
				throw new AgentError(-1, e.Message);
			}
		}
	}
}
