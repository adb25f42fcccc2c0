/*
 * Keeps the application's settings in an XML property-list file under the user library folder, and
 * tells registered listeners when a setting changes. Each public getter or setter builds a fresh
 * AppConfigData, which loads the file; setters then change one field, write the whole file back,
 * and notify listeners only if the value really changed and the save worked. Nothing is cached
 * between calls, so every call sees what is on disk at that moment. Licensing uses a separate
 * license file first, then falls back to an encrypted trial start date (the codet) kept in the
 * same config file.
 */
namespace Selrinor {
    using Selrinor;
    using log4net;
    using Newtonsoft.Json;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Reflection;
    using System.Text;

    /*
	* AppConfig serves two purposes:
	*
	*  1. It allows you to get and set app config variables (like EmailConfig and a few others).
	*     Whenever set, the app config variable is saved in the app_config.plist file (this data structure is private to AppConfig and this class should be used to get and set variables).
	*     These saves will be in the same order as their corresponding set calls.
	*
	*  2. It gives you a single instance (you use it like a singleton) that allows you to add and remove listeners for app configuration events (like EmailConfigChanged events).
	*/
    public class AppConfig {
        /// <summary>
        /// Single shared instance. Listeners registered on it are the only ones notified, because
        /// each AppConfig holds its own listener set.
        /// </summary>
        public static AppConfig Shared {
            get {
                return sharedAppConfig;
            }
        }

        /// <summary>
        /// Domain string for the FError objects this class creates itself: the exception path in
        /// IsLicensed and the non-2xx response path in StartTrial.
        /// </summary>
        public static string GetErrorDomain() {
            return "AppConfigErrorDomain";
        }

        /// <summary>
        /// Logger named after the declaring type. The nested AppConfigData class writes to it
        /// through AppConfig.log.
        /// </summary>
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created when the type initializes. The constructor is private, so code outside the class
        /// can only reach this instance.
        /// </summary>
        private static AppConfig sharedAppConfig = new AppConfig();
        /// <summary>
        /// The same key both encrypts the codet in NewCodet and decrypts it in IsLicensed. If it
        /// changes, codets already stored can no longer be decrypted, and the trial-days check logs
        /// an error and reports 0 days left.
        /// </summary>
        private const string CODET_ENCRYPTION_KEY = "CODET_ENCRYPTION_KEY_PLACEHOLDER";

        /// <summary>
        /// In-memory copy of the plist file, built per call by NewAppConfigData and thrown away
        /// afterwards. It holds every setting, so a Save writes all fields, not just the one a
        /// setter changed.
        /// </summary>
        private class AppConfigData {
            /// <summary>
            /// Written into every saved file by ToPlist. Load never reads it back.
            /// </summary>
            private const int CURRENT_APP_CONFIG_VERSION = 4;
            /// <summary>
            /// These strings are the plist keys on disk. Renaming one makes Load miss the old
            /// entry, and that field falls back to its constructor default.
            /// </summary>
            private const string COMPUTER_UUIDS_BY_TARGET_UUID_KEY = "computerUUIDsByTargetUUID";
            private const string APP_CONFIG_VERSION_KEY = "appConfigVersion";
            private const string CODET_KEY = "codet";
            private const string SELECTED_THROTTLE_TYPE_KEY = "selectedThrottleType";
            private const string THROTTLE_KBPS_KEY = "throttleKBPS";
            private const string CPU_USAGE_KEY = "cpuUsage";
            private const string EMAIL_ENABLED_KEY = "emailEnabled";
            private const string EMAIL_ERRORS_ONLY_KEY = "emailErrorsOnly";
            private const string EMAIL_FROM_ADDRESS_KEY = "emailFromAddress";
            private const string EMAIL_TO_ADDRESS_KEY = "emailToAddress";
            private const string EMAIL_SUBJECT_KEY = "emailSubject";
            private const string EMAIL_SMTP_HOSTNAME_KEY = "emailSMTPHostname";
            private const string EMAIL_SMTP_PORT_KEY = "emailSMTPPort";
            private const string EMAIL_USE_TLS_KEY = "emailUseTLS";
            private const string EMAIL_AUTHENTICATE_KEY = "emailAuthenticate";
            private const string EMAIL_USERNAME_KEY = "emailUsername";
            private const string THIN_BACKUPS_KEY = "thinBackups";
            private const string SAVE_UPLOAD_FILE_LISTS_KEY = "saveUploadFileLists";
            private const string LOG_LEVEL_KEY = "logLevel";

            // App trial-user info
            private const string TRIAL_USER_WAS_PROMPTED = "trialUserWasPrompted";
            private const string TRIAL_USER_FULL_NAME = "trialUserFullName";
            private const string TRIAL_USER_EMAIL_ADDRESS = "trialUserEmailAddress";

            // App licensing
            private const string LICENSE_USER = "licenseUser";
            private const string LICENSE_KEY = "licenseKey";
            private const string PRODUCT_CODE = "productCode";

            // Auto update
            private const string AUTO_UPDATE_KEY = "autoUpdate";

            // Specific network interfaces
            private const string USE_SPECIFIC_WIRELESS_NETWORKS_KEY = "useSpecificWirelessNetworks";
            private const string USE_SPECIFIC_NETWORK_INTERFACES_KEY = "useSpecificNetworkInterfaces";

            /// <summary>
            /// Builds the defaults, then overlays whatever the file holds. It returns null when
            /// reading or parsing fails, with error set by Load; a missing file is not a failure.
            /// </summary>
            public static AppConfigData NewAppConfigData(ref FError error) {
                AppConfigData appConfigData = new AppConfigData();
                if (!appConfigData.Load(ref error)) {
                    return null;
                }
                return appConfigData;
            }

            /*
			 * class methods for accessing app config data.
			 */
            public HTTPThrottleType SelectedThrottleType {
                get;
                set;
            }

            public int ThrottleKBPS {
                get;
                set;
            }

            public int CpuUsage {
                get;
                set;
            }

            public EmailConfig EmailConfig {
                get;
                set;
            }

            public bool ThinBackups {
                get;
                set;
            }

            public bool SaveUploadFileLists {
                get;
                set;
            }

            public int LogLevel {
                get;
                set;
            }

            public TrialUser TrialUser {
                get;
                set;
            }

            public string LicenseUser {
                get;
                set;
            }

            public string LicenseKey {
                get;
                set;
            }

            public string LicenseProductCode {
                get;
                set;
            }

            public bool AutoUpdate {
                get;
                set;
            }

            public bool UseSpecificNetworkInterfaces {
                get;
                set;
            }

            public bool UseSpecificWirelessNetworks {
                get;
                set;
            }

            public string Codet {
                get;
                set;
            }

            public Dictionary<string, string> ComputerUUIDsByTargetUUID {
                get;
                set;
            }

            /// <summary>
            /// Fixed location under the user library path. Load and Save both use it, and Save
            /// creates the config folder if needed.
            /// </summary>
            private string appConfigPath = UserLibrary.GetArqUserLibraryPath() + "/config/app_config.plist";

            /*
			 * Private constructor.
			 */
            private AppConfigData() {
                // Defaults used when the file does not exist or a key is absent from it. For
                // example, CPU usage starts at 100, log level at 3, and auto-update on.
                this.SelectedThrottleType = HTTPThrottleType.None;
                this.ThrottleKBPS = 0;
                this.CpuUsage = 100;
                this.EmailConfig = new EmailConfig();
                this.ThinBackups = false;
                this.SaveUploadFileLists = false;
                this.LogLevel = 3;
                this.TrialUser = new TrialUser();
                this.AutoUpdate = true;
                this.UseSpecificNetworkInterfaces = false;
                this.UseSpecificWirelessNetworks = false;
                this.ComputerUUIDsByTargetUUID = new Dictionary<string, string>();
            }

            /// <summary>
            /// Reads the whole file into memory, parses it as an XML plist, and copies each known
            /// key into its property. If the file is absent it returns true and every property
            /// keeps its constructor default. On a read or parse error it returns false and leaves
            /// error set.
            /// </summary>
            public bool Load(ref FError error) {
                if (FileManager.SharedFileManager.ItemExistsAtPath(this.appConfigPath)) {
                    using (MemoryStream ms = new MemoryStream()) {
                        if (!FileManager.SharedFileManager.GetContentsOfFile(this.appConfigPath, ms, ref error)) {
                            return false;
                        }
                        // A null result means the bytes were not a parseable dictionary plist; the
                        // error comes from the parser.
                        DictNode d = DictNode.DictNodeWithXMLData(ms.ToArray(), ref error);
                        if (d == null) {
                            return false;
                        }
                        // Each key is read only when present, so older files that lack newer keys
                        // still load, and the missing settings keep their defaults.
                        if (d.ContainsKey(THIN_BACKUPS_KEY)) {
                            this.ThinBackups = d.BooleanNodeForKey(THIN_BACKUPS_KEY).BoolValue();
                        }
                        if (d.ContainsKey(SAVE_UPLOAD_FILE_LISTS_KEY)) {
                            this.SaveUploadFileLists = d.BooleanNodeForKey(SAVE_UPLOAD_FILE_LISTS_KEY).BoolValue();
                        }
                        if (d.ContainsKey(LOG_LEVEL_KEY)) {
                            this.LogLevel = d.IntegerNodeForKey(LOG_LEVEL_KEY).IntValue();
                        }
                        if (d.ContainsKey(CODET_KEY)) {
                            Codet = d.StringNodeForKey(CODET_KEY).StringValue();
                        }

                        // The map is cleared before refilling, so after Load it holds exactly the
                        // entries found in the file, added in the dictionary's key order.
                        this.ComputerUUIDsByTargetUUID.Clear();
                        DictNode d2 = d.DictNodeForKey(COMPUTER_UUIDS_BY_TARGET_UUID_KEY);
                        foreach (string key in d2.GetOrderedKeys()) {
                            this.ComputerUUIDsByTargetUUID[key] = d2.StringNodeForKey(key).StringValue();
                        }

						if (d.ContainsKey(SELECTED_THROTTLE_TYPE_KEY)) {
							// The integer is cast through Enum.ToObject, which accepts any int. A
							// number with no matching HTTPThrottleType member still becomes a
							// value of that type.
							this.SelectedThrottleType = (HTTPThrottleType)Enum.ToObject(typeof(HTTPThrottleType), d.IntegerNodeForKey(SELECTED_THROTTLE_TYPE_KEY).IntValue());
						}
						if (d.ContainsKey(THROTTLE_KBPS_KEY)) {
							this.ThrottleKBPS = d.IntegerNodeForKey(THROTTLE_KBPS_KEY).IntValue();
						}
						
						if (d.ContainsKey(CPU_USAGE_KEY)) {
                            this.CpuUsage = d.IntegerNodeForKey(CPU_USAGE_KEY).IntValue();
                        }
                        
                        // A new EmailConfig is made before the email keys are applied, so any key
                        // absent from the file takes EmailConfig's own default.
                        this.EmailConfig = new EmailConfig();
                        if (d.ContainsKey(EMAIL_ENABLED_KEY)) {
                            this.EmailConfig.SendEmail = d.BooleanNodeForKey(EMAIL_ENABLED_KEY).BoolValue();
                        }
                        if (d.ContainsKey(EMAIL_ERRORS_ONLY_KEY)) {
                            this.EmailConfig.EmailErrorsOnly = d.BooleanNodeForKey(EMAIL_ERRORS_ONLY_KEY).BoolValue();
                        }
                        if (d.ContainsKey(EMAIL_FROM_ADDRESS_KEY)) {
                            this.EmailConfig.FromAddress = d.StringNodeForKey(EMAIL_FROM_ADDRESS_KEY).StringValue();
                        }
                        if (d.ContainsKey(EMAIL_TO_ADDRESS_KEY)) {
                            this.EmailConfig.ToAddress = d.StringNodeForKey(EMAIL_TO_ADDRESS_KEY).StringValue();
                        }
                        if (d.ContainsKey(EMAIL_SUBJECT_KEY)) {
                            this.EmailConfig.Subject = d.StringNodeForKey(EMAIL_SUBJECT_KEY).StringValue();
                        }
                        if (d.ContainsKey(EMAIL_SMTP_HOSTNAME_KEY)) {
                            this.EmailConfig.SMTPHostname = d.StringNodeForKey(EMAIL_SMTP_HOSTNAME_KEY).StringValue();
                        }
                        if (d.ContainsKey(EMAIL_SMTP_PORT_KEY)) {
                            this.EmailConfig.SMTPPort = d.IntegerNodeForKey(EMAIL_SMTP_PORT_KEY).IntValue();
                        }
                        if (d.ContainsKey(EMAIL_USE_TLS_KEY)) {
                            this.EmailConfig.UseTLS = d.BooleanNodeForKey(EMAIL_USE_TLS_KEY).BoolValue();
                        }
                        if (d.ContainsKey(EMAIL_AUTHENTICATE_KEY)) {
                            this.EmailConfig.SMTPServerRequiresAuthentication = d.BooleanNodeForKey(EMAIL_AUTHENTICATE_KEY).BoolValue();
                        }
                        if (d.ContainsKey(EMAIL_USERNAME_KEY)) {
                            this.EmailConfig.Username = d.StringNodeForKey(EMAIL_USERNAME_KEY).StringValue();
                        }

                        // As with EmailConfig, a fresh TrialUser takes its own defaults for
                        // whichever trial keys are missing.
                        this.TrialUser = new TrialUser();
                        if (d.ContainsKey(TRIAL_USER_WAS_PROMPTED)) {
                            this.TrialUser.WasPrompted = d.BooleanNodeForKey(TRIAL_USER_WAS_PROMPTED).BoolValue();
                        }
                        if (d.ContainsKey(TRIAL_USER_EMAIL_ADDRESS)) {
                            TrialUser.EmailAddress = d.StringNodeForKey(TRIAL_USER_EMAIL_ADDRESS).StringValue();
                        }
                        if (d.ContainsKey(TRIAL_USER_FULL_NAME)) {
                            TrialUser.FullName = d.StringNodeForKey(TRIAL_USER_FULL_NAME).StringValue();
                        }
                        if (d.ContainsKey(LICENSE_USER)) {
                            this.LicenseUser = d.StringNodeForKey(LICENSE_USER).StringValue();
                        }
                        // A key that is present but yields a null string is kept as null and only
                        // logged.
                        if (d.ContainsKey(LICENSE_KEY)) {
                            this.LicenseKey = d.StringNodeForKey(LICENSE_KEY).StringValue();
                            if (this.LicenseKey == null) {
                                log.Warn("null value for licenseKey in plist!");
                            }
                        }
                        if (d.ContainsKey(PRODUCT_CODE)) {
                            this.LicenseProductCode = d.StringNodeForKey(PRODUCT_CODE).StringValue();
                        }
                        if (d.ContainsKey(AUTO_UPDATE_KEY)) {
                            this.AutoUpdate = d.BooleanNodeForKey(AUTO_UPDATE_KEY).BoolValue();
                        }
                        if (d.ContainsKey(USE_SPECIFIC_WIRELESS_NETWORKS_KEY)) {
                            UseSpecificWirelessNetworks = d.BooleanNodeForKey(USE_SPECIFIC_WIRELESS_NETWORKS_KEY).BoolValue();
                        }
                        if (d.ContainsKey(USE_SPECIFIC_NETWORK_INTERFACES_KEY)) {
                            UseSpecificNetworkInterfaces = d.BooleanNodeForKey(USE_SPECIFIC_NETWORK_INTERFACES_KEY).BoolValue();
                        }
                    }
                }
                return true;
            }

            /// <summary>
            /// Serializes every field through ToPlist, makes sure the config folder exists, and
            /// then writes the file atomically via the temp directory. It returns false at the
            /// first step that fails, with error set by that step.
            /// </summary>
            public bool Save(ref FError error) {
                AppConfig.log.Debug("saving AppConfig");
                byte[] plistXmlData = this.ToPlist().ToXMLData(ref error);
                if (plistXmlData == null) {
                    return false;
                }
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(this.appConfigPath, ref error)) {
                    return false;
                }
                // The data goes first to a file in the temp directory and then replaces the config
                // file. A failed write therefore does not leave a half-written plist behind.
                if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), plistXmlData, this.appConfigPath, ref error)) {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Builds the dictionary that Save writes. Most fields are always written; the trial
            /// name and email and the three license strings are written only when non-null. A null
            /// license value is therefore left out of the file and reads back as null.
            /// </summary>
            private DictNode ToPlist() {
                DictNode d2 = new DictNode();
                foreach (string key in this.ComputerUUIDsByTargetUUID.Keys) {
                    d2.PutString(key, this.ComputerUUIDsByTargetUUID[key]);
                }

                DictNode d = new DictNode();
                d.Put(COMPUTER_UUIDS_BY_TARGET_UUID_KEY, d2);
                // The current format version is stamped on every save, whatever version the loaded
                // file had.
                d.PutInt(APP_CONFIG_VERSION_KEY, CURRENT_APP_CONFIG_VERSION);
                // The codet is always written, even when it is null; only the trial and license
                // string fields below check for null first.
                d.PutString(CODET_KEY, Codet);

                d.PutInt(SELECTED_THROTTLE_TYPE_KEY, (int)(this.SelectedThrottleType));
                d.PutInt(THROTTLE_KBPS_KEY, this.ThrottleKBPS);

                d.PutInt(CPU_USAGE_KEY, this.CpuUsage);
                d.PutBoolean(EMAIL_ENABLED_KEY, this.EmailConfig.SendEmail);
                d.PutBoolean(EMAIL_ERRORS_ONLY_KEY, this.EmailConfig.EmailErrorsOnly);
                d.PutString(EMAIL_FROM_ADDRESS_KEY, this.EmailConfig.FromAddress);
                d.PutString(EMAIL_TO_ADDRESS_KEY, this.EmailConfig.ToAddress);
                d.PutString(EMAIL_SUBJECT_KEY, this.EmailConfig.Subject);
                d.PutString(EMAIL_SMTP_HOSTNAME_KEY, this.EmailConfig.SMTPHostname);
                d.PutInt(EMAIL_SMTP_PORT_KEY, this.EmailConfig.SMTPPort);
                d.PutBoolean(EMAIL_USE_TLS_KEY, this.EmailConfig.UseTLS);
                d.PutBoolean(EMAIL_AUTHENTICATE_KEY, this.EmailConfig.SMTPServerRequiresAuthentication);
                d.PutString(EMAIL_USERNAME_KEY, this.EmailConfig.Username);
                d.PutBoolean(THIN_BACKUPS_KEY, this.ThinBackups);
                d.PutBoolean(SAVE_UPLOAD_FILE_LISTS_KEY, this.SaveUploadFileLists);
                d.PutInt(LOG_LEVEL_KEY, this.LogLevel);

                d.PutBoolean(TRIAL_USER_WAS_PROMPTED, this.TrialUser.WasPrompted);
                if (this.TrialUser.FullName != null) {
                    d.PutString(TRIAL_USER_FULL_NAME, this.TrialUser.FullName);
                }
                if (this.TrialUser.EmailAddress != null) {
                    d.PutString(TRIAL_USER_EMAIL_ADDRESS, this.TrialUser.EmailAddress);
                }

                if (this.LicenseUser != null) {
                    d.PutString(LICENSE_USER, this.LicenseUser);
                } else {
                    // Logged at debug level only; the key is simply left out of the file.
                    AppConfig.log.Debug("null licenseUser");
                }
                if (this.LicenseKey != null) {
                    d.PutString(LICENSE_KEY, this.LicenseKey);
                } else {
                    AppConfig.log.Debug("null licenseKey");
                }
                if (this.LicenseProductCode != null) {
                    d.PutString(PRODUCT_CODE, this.LicenseProductCode);
                }

                d.PutBoolean(AUTO_UPDATE_KEY, this.AutoUpdate);
                d.PutBoolean(USE_SPECIFIC_WIRELESS_NETWORKS_KEY, this.UseSpecificWirelessNetworks);
                d.PutBoolean(USE_SPECIFIC_NETWORK_INTERFACES_KEY, this.UseSpecificNetworkInterfaces);

                return d;
            }
        }

		/// <summary>
		/// Per-instance set, so adding the same listener twice has no extra effect. The order in
		/// which listeners are called is whatever order the HashSet enumerates them in.
		/// </summary>
		private	HashSet<AppConfigListener> listeners = new HashSet<AppConfigListener>();

		/// <summary>
		/// Private constructor.
		/// </summary>
		private	AppConfig() {
		}

		/// <summary>
		/// Callers register on AppConfig.Shared to receive the change callbacks sent by the
		/// setters.
		/// </summary>
		public void AddListener(AppConfigListener theListener) {
			this.listeners.Add(theListener);
		}

		public void RemoveListener(AppConfigListener theListener) {
			this.listeners.Remove(theListener);
		}

        /// <summary>
        /// Getters load the file on every call. They return false with error set only when loading
        /// fails; a missing file gives the default value.
        /// </summary>
        public bool GetSelectedThrottleType(ref HTTPThrottleType throttleType, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			throttleType = appConfigData.SelectedThrottleType;
			return true;
		}

		/// <summary>
		/// Setters share one order: load, compare, assign, save, then notify. Setting the current
		/// value saves nothing and notifies nobody. If the save fails, false is returned before any
		/// listener is called, so listeners never hear of a value that is not on disk.
		/// </summary>
		public bool SetSelectedThrottleType(HTTPThrottleType theThrottleType, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			if (appConfigData.SelectedThrottleType != theThrottleType) {
				appConfigData.SelectedThrottleType = theThrottleType;
				if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigSelectedThrottleTypeChanged(theThrottleType);
				}
			}
			return true;
		}

		public bool GetThrottleKBPS(ref int theThrottleKBPS, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			theThrottleKBPS = appConfigData.ThrottleKBPS;
			return true;
		}

		public bool SetThrottleKBPS(int theThrottleKBPS, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			if (appConfigData.ThrottleKBPS != theThrottleKBPS) {
				appConfigData.ThrottleKBPS = theThrottleKBPS;
                if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigThrottleKBPSChanged(theThrottleKBPS);
				}
			}
			return true;
		}

		public bool GetCpuUsage(ref int theCpuUsage, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			theCpuUsage = appConfigData.CpuUsage;

			return true;
		}

		public bool SetCpuUsage(int theCpuUsage, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			if (appConfigData.CpuUsage != theCpuUsage) {
				appConfigData.CpuUsage = theCpuUsage;
				if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigCpuUsageChanged(theCpuUsage);
				}
			}
			return true;
		}

		/// <summary>
		/// The returned object comes from this call's own load, so changing it does not affect the
		/// file. The change must be passed back through SetEmailConfig to be stored.
		/// </summary>
		public bool GetEmailConfig(ref EmailConfig theEmailConfig, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			theEmailConfig = appConfigData.EmailConfig;

			return true;
		}

		public bool SetEmailConfig(EmailConfig theEmailConfig, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			// The save-and-notify path depends on EmailConfig.Equals. Whatever that method
			// compares decides whether an identical-looking config causes a write.
			if (!appConfigData.EmailConfig.Equals(theEmailConfig)) {
				appConfigData.EmailConfig = theEmailConfig;
				if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigEmailConfigChanged(theEmailConfig);
				}
			}
			return true;
		}

		public bool GetThinBackups(ref bool theThinBackups, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			theThinBackups = appConfigData.ThinBackups;
			return true;
		}

		public bool SetThinBackups(bool theThinBackups, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			if (appConfigData.ThinBackups != theThinBackups) {
				appConfigData.ThinBackups = theThinBackups;
                if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigThinBackupsChanged(theThinBackups);
				}
			}
			return true;
		}

		public bool GetSaveUploadFileLists(ref bool theSaveUploadFileLists, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			theSaveUploadFileLists = appConfigData.SaveUploadFileLists;
			return true;
		}

		public bool SetSaveUploadFileLists(bool theSaveUploadFileLists, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			if (appConfigData.SaveUploadFileLists != theSaveUploadFileLists) {
				appConfigData.SaveUploadFileLists = theSaveUploadFileLists;
				if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigSaveUploadFileListsChanged(theSaveUploadFileLists);
				}
			}
			return true;
		}

		public bool GetLogLevel(ref int theLogLevel, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			theLogLevel = appConfigData.LogLevel;
			return true;
		}

		public bool SetLogLevel(int theLogLevel, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			if (appConfigData.LogLevel != theLogLevel) {
				appConfigData.LogLevel = theLogLevel;
                if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigLogLevelChanged(theLogLevel);
				}
			}
			return true;
		}

		/// <summary>
		/// Returns the TrialUser built by this call's load, with defaults for any field missing
		/// from the file.
		/// </summary>
		public bool GetTrialUser(ref TrialUser theTrialUser, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			theTrialUser = appConfigData.TrialUser;
			return true;
		}

		public bool SetTrialUser(TrialUser theTrialUser, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			// As with email, TrialUser.Equals decides whether anything is written. Listeners
			// receive the general license-info callback rather than a trial-specific one.
			if (!appConfigData.TrialUser.Equals(theTrialUser)) {
				appConfigData.TrialUser = theTrialUser;
                if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigLicenseInfoChanged();
				}
			}
			return true;
		}

		public bool GetAutoUpdate(ref bool theAutoUpdate, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			theAutoUpdate = appConfigData.AutoUpdate;
			return true;
		}

		/// <summary>
		/// Sets the auto update flag.
		/// </summary>
		/// <returns><c>true</c>, if auto update was set, <c>false</c> otherwise.</returns>
		/// <param name="theAutoUpdate">If set to <c>true</c> auto update.</param>
		/// <param name="error">Error.</param>
		public bool SetAutoUpdate(bool theAutoUpdate, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			if (appConfigData.AutoUpdate != theAutoUpdate) {
				appConfigData.AutoUpdate = theAutoUpdate;
				if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigAutoUpdateChanged(theAutoUpdate);
				}
			}
			return true;
		}


		public bool GetUseSpecificNetworkInterfaces(ref bool theUseSpecificNetworkInterfaces, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			theUseSpecificNetworkInterfaces = appConfigData.UseSpecificNetworkInterfaces;
			return true;
		}

		public bool SetUseSpecificNetworkInterfaces(bool theUseSpecificNetworkInterfaces, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			if (appConfigData.UseSpecificNetworkInterfaces != theUseSpecificNetworkInterfaces) {
				appConfigData.UseSpecificNetworkInterfaces = theUseSpecificNetworkInterfaces;
                if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigUseSpecificNetworkInterfacesChanged(theUseSpecificNetworkInterfaces);
				}
			}
			return true;
		}

		public bool GetUseSpecificWirelessNetworks(ref bool theUseSpecificWirelessNetworks, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			theUseSpecificWirelessNetworks = appConfigData.UseSpecificWirelessNetworks;
			return true;
		}

		public bool SetUseSpecificWirelessNetworks(bool theUseSpecificWirelessNetworks, ref FError error) {
			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			if (appConfigData.UseSpecificWirelessNetworks != theUseSpecificWirelessNetworks) {
				appConfigData.UseSpecificWirelessNetworks = theUseSpecificWirelessNetworks;
                if (!appConfigData.Save(ref error)) {
					return false;
				}
				foreach (AppConfigListener listener in this.listeners) {
					listener.AppConfigUseSpecificWirelessNetworksChanged(theUseSpecificWirelessNetworks);
				}
			}
			return true;
		}

        /// <summary>
        /// The output is reset to null first. An unknown target UUID still returns true, with the
        /// output left null, so callers must check the output as well as the return value.
        /// </summary>
        public bool GetComputerUUIDForTargetUUID(string theTargetUUID, ref string outComputerUUID, ref FError error) {
            outComputerUUID = null;
            AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
            if (appConfigData == null) {
                return false;
            }
            if (appConfigData.ComputerUUIDsByTargetUUID.ContainsKey(theTargetUUID)) {
                outComputerUUID = appConfigData.ComputerUUIDsByTargetUUID[theTargetUUID];
            }
            return true;
        }

        /// <summary>
        /// Adds the entry or overwrites an existing one, then saves unconditionally, even if the
        /// value was already stored. No listener is notified for this map.
        /// </summary>
        public bool SetComputerUUIDForTargetUUID(string theComputerUUID, string theTargetUUID, ref FError error) {
            AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
            if (appConfigData == null) {
                return false;
            }
            appConfigData.ComputerUUIDsByTargetUUID[theTargetUUID] = theComputerUUID;
            if (!appConfigData.Save(ref error)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Removing a target that is not in the map is not an error; the file is rewritten anyway.
        /// </summary>
        public bool RemoveComputerUUIDForTargetUUID(string theTargetUUID, ref FError error) {
            AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
            if (appConfigData == null) {
                return false;
            }
            appConfigData.ComputerUUIDsByTargetUUID.Remove(theTargetUUID);
            if (!appConfigData.Save(ref error)) {
                return false;
            }
            return true;
        }

		/// <summary>
		/// Decides the licence state. A verified license file makes outIsLicensed true. A license
		/// that fails verification, or a load error with code -2, falls through to the trial check.
		/// Any other license-load error is returned as the error. The trial check decrypts the
		/// stored codet to find the trial start date and counts days left in a 30-day window. Any
		/// exception becomes an FError with code -1 in this class's domain.
		/// </summary>
		public bool IsLicensed(ref bool outIsLicensed, ref bool outHasStartedTrial, ref uint outTrialDaysLeft, ref FError error) {
			try {
				outIsLicensed = false;
				outHasStartedTrial = false;
				outTrialDaysLeft = 0;

				/* Licensing checked first. */
                FError licenseError = null;
                // licenseError is kept apart from error, so a missing license file does not leave
                // error set when the method then succeeds through the trial path.
                ArqLicense license = ArqLicense.GetLocalLicense(ref licenseError);
				if (license != null && license.Verify()) {
					outIsLicensed = true;
					return true;
				} else if (license == null && licenseError.Code != -2) {
					error = licenseError;
					return false;

				} else {
				    // A config load failure returns false with error set by Load, after the three
				    // outputs have already been reset to false, false and 0.
				    AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
				    if (appConfigData == null) {
					    return false;
				    }
				    // A non-null codet counts as a started trial even if it later fails to decode.
				    // In that case outTrialDaysLeft stays 0 and the method still returns true.
				    if (appConfigData.Codet != null) {
					    outHasStartedTrial = true;
					    // The stored codet is hex text. If it is not valid hex, this is logged at
					    // debug level and the trial is treated as started with no days left.
					    byte[] encryptedData = Strings.HexStringToByteArray(appConfigData.Codet, ref licenseError);
					    if (encryptedData == null) {
						    log.Debug("invalid hex string");
					    } else {
						    DateTime? utcDate = null;
						    using (MemoryStream encryptedDataInputStream = new MemoryStream(encryptedData)) {
							    using (MemoryStream decryptedDataOutputStream = new MemoryStream()) {
								    CryptoKey cryptoKey = new CryptoKey(CODET_ENCRYPTION_KEY);
								    // The whole encrypted buffer, from offset 0 to its length, is
								    // decrypted into a second memory stream.
								    if (!cryptoKey.DecryptIntoBuffer(encryptedDataInputStream, 0L, encryptedDataInputStream.Length, decryptedDataOutputStream, ref licenseError)) {
									    log.Error("failed to decrypt codet");
								    } else {
									    // Writing left the output stream positioned at its end. It
									    // is rewound so DateIO.Read starts at the first decrypted
									    // byte.
									    decryptedDataOutputStream.Position = 0L;
									    if (!DateIO.Read(ref utcDate, decryptedDataOutputStream, ref licenseError)) {
										    log.Error("failed to read date from data: " + licenseError);
									    }
								    }
							    }
						    }
						    // utcDate stays null if decryption or date parsing failed, and both
						    // failures end here with days left at 0.
						    if (utcDate == null) {
							    log.Error("utcDate is null");
						    } else {
							    // For example, a trial started at 2 PM UTC on a given day ends at
							    // 2 PM UTC exactly 30 days later.
							    DateTime trialEndDate = utcDate.Value.AddDays(30); // 30 day trial
							    // Once the current time is strictly past the end, no days are
							    // left. Exactly at the end time, the other branch runs and gives
							    // 1.
							    if (DateTime.UtcNow.CompareTo(trialEndDate) > 0) {
								    outTrialDaysLeft = 0;
							    } else {
								    // Adding 1 before truncating rounds part-days up. For example,
								    // 10.3 days remaining becomes 11.3, which is cast to 11, and
								    // 0.2 days becomes 1.
								    double dTrialDaysLeft = (trialEndDate - DateTime.UtcNow).TotalDays + 1; // Round up.
								    if (dTrialDaysLeft < 0) {
									    dTrialDaysLeft = 0;
								    }
								    // The cast to uint drops the fraction.
								    outTrialDaysLeft = (uint)dTrialDaysLeft;
							    }
						    }
					    }
				    }
			    }
			} catch (Exception e) {
				// Any exception in the license or trial path, including one thrown by a callee, is
				// logged at debug level and reported as an FError with code -1 and the exception's
				// message.
				log.Debug("exception checking if licensed: " + e.ToString());
				error = new FError(AppConfig.GetErrorDomain(), -1, e.Message);
				return false;
			}
			// Reached after the trial path, whether or not a codet existed. The outputs then carry
			// the trial state, with outIsLicensed false.
			return true;
		}

		/// <summary>
		/// Replaces the stored codet with a new one stamped with the current time, then sends every
		/// listener the license-info callback. If writing the codet fails, false is returned and
		/// nobody is notified.
		/// </summary>
		public bool CancelTrial(ref FError error) {
            String newCodet = NewCodet();
            if (!this.SetCodet(newCodet, ref error)) {
                return false;
            }
			foreach (AppConfigListener appConfigListener in this.listeners) {
				appConfigListener.AppConfigLicenseInfoChanged();
			}
			return true;
		}

        /// <summary>
        /// When both name and email are given, posts them as JSON to the store's trial endpoint,
        /// requires a 2xx response, and saves them as the trial user. Whether or not that happened,
        /// it then stores a new codet stamped with the current time, which IsLicensed uses as the
        /// trial start, and notifies listeners.
        /// </summary>
        public bool StartTrial(string theFullName, string theEmailAddress, bool theSubscribeToEmailList, ref FError error) {
			const string STORE_TRIALS_CREATE_URL = "https://store.example/trials/create";
			const string SHARED_SECRET = "SHARED_SECRET_PLACEHOLDER";
            // If either value is null, no request is sent and no trial user is saved; only the
            // codet is written below.
            if (theFullName != null && theEmailAddress != null) {
                Dictionary<string, Object> dict = new Dictionary<string, Object>();
                if (theFullName != null) {
                    dict["full_name"] = theFullName;
                }
                if (theEmailAddress != null) {
                    dict["email_address"] = theEmailAddress;
                }
                dict["subscribe"] = theSubscribeToEmailList;
                dict["shared_secret"] = SHARED_SECRET;
                // The body is a JSON object with full_name, email_address, a boolean subscribe
                // flag, and a fixed value taken from the local constant.
                String message = JsonConvert.SerializeObject(dict);
                HTTPConnection connection = new HTTPConnection(new Uri(STORE_TRIALS_CREATE_URL), "POST");
                connection.SetRequestHostHeader();
                connection.SetRequestHeader("Content-Type", "application/json");
                using (MemoryStream inputStream = new MemoryStream(Encoding.UTF8.GetBytes(message))) {
                    using (MemoryStream responseStream = new MemoryStream()) {
                        // The body is sent from offset 0 to its full length. A transport failure
                        // returns with error set by the connection, before any trial state is
                        // stored.
                        if (!connection.ExecuteRequest(inputStream, 0L, inputStream.Length, responseStream, null, ref error)) {
                            return false;
                        }
						// Any status outside 200 to 299 is an error whose message includes the
						// code. The response body is read into responseStream but never inspected.
						if (connection.ResponseCode < 200 || connection.ResponseCode > 299) {
							error = new FError(AppConfig.GetErrorDomain(), -1, "Error " + connection.ResponseCode);
							return false;
						}
                    }
                }
                // Saved through SetTrialUser, which may already fire the license-info callback
                // once. A second callback follows after the codet is written.
                TrialUser trialUser = new TrialUser();
                trialUser.FullName = theFullName;
                trialUser.EmailAddress = theEmailAddress;
                if (!this.SetTrialUser(trialUser, ref error)) {
                    return false;
                }
            }
            String newCodet = NewCodet();
            if (!this.SetCodet(newCodet, ref error)) {
                return false;
            }
            foreach (AppConfigListener appConfigListener in this.listeners) {
                appConfigListener.AppConfigLicenseInfoChanged();
            }
            return true;
        }

        /// <summary>
        /// Loads the config, replaces only the codet, and saves. Unlike the public setters it does
        /// not compare with the old value and does not notify listeners; its callers do the
        /// notifying.
        /// </summary>
        private bool SetCodet(String theCodet, ref FError error) {
            AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
            if (appConfigData == null) {
                return false;
            }
            appConfigData.Codet = theCodet;
            if (!appConfigData.Save(ref error)) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Serializes the current UTC time with DateIO, encrypts it with the codet key, and returns
        /// the result as a hex string. IsLicensed reverses these steps in the opposite order. If
        /// encryption fails, it returns null.
        /// </summary>
        private static String NewCodet() {
            DateTime utcNow = DateTime.UtcNow;
            String utcNowString;
            using (MemoryStream utcNowStream = new MemoryStream()) {
                DateIO.Write(utcNow, utcNowStream);
                CryptoKey cryptoKey = new CryptoKey(CODET_ENCRYPTION_KEY);
                FError error = null;
                using (MemoryStream encryptedStream = new MemoryStream()) {
                    // The plaintext stream is passed straight after writing, with offset 0 and its
                    // full length.
                    if (!cryptoKey.EncryptIntoBuffer(utcNowStream, 0L, utcNowStream.Length, encryptedStream, ref error)) {
                        return null;
                    }
                    // Hex encoding keeps the encrypted bytes in a form that fits a plist string
                    // value.
                    utcNowString = Strings.HexStringWithBytes(encryptedStream.ToArray());
                }
            }
            return utcNowString;
        }

		/// <summary>
		/// Null user or key values are logged as warnings but are still stored. The config is saved
		/// first; a failure there returns false before the license file is touched.
		/// </summary>
		public bool SetLicense(string theLicenseUser, string theLicenseKey, string theProductCode, ref FError error) {
			if (theLicenseUser == null) {
				log.Warn("null licenseUser!");
			}
			if (theLicenseKey == null) {
				log.Warn("null licenseKey!");
			}

			AppConfigData appConfigData = AppConfigData.NewAppConfigData(ref error);
			if (appConfigData == null) {
				return false;
			}
			appConfigData.LicenseUser = theLicenseUser;
			appConfigData.LicenseKey = theLicenseKey;
			appConfigData.LicenseProductCode = theProductCode;
			if (!appConfigData.Save(ref error)) {
				return false;
			}

			/* Also save the license file. */
            FError licenseError = null;
            // The license file is the one IsLicensed checks first. A failure to save it is only
            // logged, so the method still returns true and notifies listeners.
            ArqLicense license = new ArqLicense(theLicenseUser, theLicenseKey, theProductCode);
			if (!license.Save(ref licenseError)) {
				log.Error("failed to save license file: " + licenseError.Description);
			}
			// Listeners are told once, after both saves have been attempted.
			foreach (AppConfigListener appConfigListener in this.listeners) {
				appConfigListener.AppConfigLicenseInfoChanged();
			}
			return true;
		}
	}
}
