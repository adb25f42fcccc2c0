/*
 * Holds settings that are read from and written to a JSON file under the application support
 * directory. NewFromFile reads the current path and falls back to a second path under the agent's
 * support directory when the first is absent. It returns null with an error if neither file exists
 * or reading fails, while NewWithDefaults skips the file entirely. The private constructor sets
 * both ports to their defaults, so keys missing from the file keep those values. Save always
 * writes all six settings to the current path, so a file loaded from the fallback path is saved to
 * the current one next time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Reflection;
using log4net;

namespace Selrinor {
	/*
	 * The only reason this class is not thread-safe is because it's only used once at startup.
	 */
	public class ArqConfig {
		private static readonly ILog log = LogManager.GetLogger (MethodInfo.GetCurrentMethod().DeclaringType);
		
		public static double DEFAULT_CPU_USAGE_FACTOR = 0.9; // 90% of available CPU
		public static int DefaultAgentRequestPort {
			get {
				return 49050;
            }
        }
		public static int DefaultWebSocketPort {
			get {
				return 49051;
            }
        }
		
		public static ArqConfig NewFromFile (ref FError error) {
			// Returns null rather than a partly filled object when reading fails.
			return new ArqConfig().InitFromFile (ref error);
		}
		
		public static ArqConfig NewWithDefaults () {
			return new ArqConfig ();
		}
		
		private ArqConfig () {
			AgentRequestPort = DefaultAgentRequestPort;
			WebSocketPort = DefaultWebSocketPort;
		}
				
		public bool AcceptedLicenseAgreementV5 {
			get;
			set;
		}
		public bool AutoImportedArq5Settings {
			get;
			set;
		}
		public bool ImportedArq5SettingsSuccessfully {
			get;
			set;
		}
		public bool RememberAppPassword {
			get;
			set;
		}
		public int AgentRequestPort {
			get;
			private set;
		}
		public int WebSocketPort {
			get;
			private set;
		}
		
		/// <summary>
		/// Serializes the settings to UTF-8 JSON, creates the parent folder if needed and writes
		/// through WriteDataAtomicallyToFile. A false result from either helper returns false with
		/// their error, and any exception becomes an FError with code -1.
		/// </summary>
		public bool Save (ref FError error) {
			string path = GetPath ();
			
			Dictionary<string, object> d = new Dictionary<string, object> ();
			d["acceptedLicenseAgreementV5"] = AcceptedLicenseAgreementV5;
			d["autoImportedArq5Settings"] = AutoImportedArq5Settings;
			d["importedArq5SettingsSuccessfully"] = ImportedArq5SettingsSuccessfully;
			d["rememberAppPassword"] = RememberAppPassword;
			d["agentRequestPort"] = AgentRequestPort;
			d["webSocketPort"] = WebSocketPort;
			
			try {
				string json = JsonConvert.SerializeObject (d);
				byte[] data = Encoding.UTF8.GetBytes (json);
				
				if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath (path, ref error)) {
					return false;
                }
				if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile (Strings.GetStringByDeletingLastPathComponent (path), data, "ArqConfig", path, ref error)) {
					return false;
                }
			} catch (Exception e) {
				log.Debug (e.ToString ());
				error = new FError (GetErrorDomain (), -1, "exception saving " + path + ": " + e.Message);
				return false;
            }
			return true;
        }
		
		private string GetErrorDomain () {
            return "ArqConfigErrorDomain";
        }

		private ArqConfig InitFromFile (ref FError error) {
			string path = GetPath ();
			if (!FileManager.SharedFileManager.ItemExistsAtPath (path)) {
				// If the original path doesn't exist, try the legacy path.
				log.Info (path + " not found");
				path = GetLegacyPath(); // Pre-Arq5.0.2 path for arqconfig.json
				log.Info ("trying " + path);
				if (!FileManager.SharedFileManager.ItemExistsAtPath (path)) {
					// Only this case uses FError.ERROR_NOT_FOUND here; exceptions while reading or
					// parsing use -1.
					error = new FError (GetErrorDomain (), FError.ERROR_NOT_FOUND, path + " not found");
                    return null;
				}
            }
			try {
				using (MemoryStream ms = new MemoryStream ()) {
					log.Info ("reading configuration from " + path);
					if (!FileManager.SharedFileManager.GetContentsOfFile (path, ms, ref error)) {
						return null;
					}
					
					JObject jarqConfig = JSONSerialization.JObjectWithData (ms.ToArray (), ref error);
					if (jarqConfig == null) {
						return null;
                    }
					
					// The booleans are read unconditionally, but the ports below are only
					// overwritten when their keys exist, so files without them keep the defaults.
					AcceptedLicenseAgreementV5 = JObjects.BoolValue (jarqConfig, "acceptedLicenseAgreementV5");
					AutoImportedArq5Settings = JObjects.BoolValue (jarqConfig, "autoImportedArq5Settings");
					ImportedArq5SettingsSuccessfully = JObjects.BoolValue (jarqConfig, "importedArq5SettingsSuccessfully");
					RememberAppPassword = JObjects.BoolValue (jarqConfig, "rememberAppPassword");
					
					if (jarqConfig.ContainsKey ("agentRequestPort")) {
						AgentRequestPort = JObjects.IntValue (jarqConfig, "agentRequestPort");
                    }
					if (jarqConfig.ContainsKey ("webSocketPort")) {
						WebSocketPort = JObjects.IntValue (jarqConfig, "webSocketPort");
                    }
                }
			} catch (Exception e) {
				log.Debug (e.ToString ());
				error = new FError (GetErrorDomain (), -1, "exception reading " + path + ": " + e.Message);
				return null;
            }
			
			log.Info ("agent request port = " + AgentRequestPort);
			log.Info ("web socket port = " + WebSocketPort);
			
			return this;
        }
		
		private string GetPath () {
            return ArqConstants.Shared.ApplicationSupportDir + "/arqconfig.json";
        }

		private string GetLegacyPath () {
            return ArqConstants.Shared.AgentApplicationSupportDir + "/arqconfig.json";
        }
    }
}
