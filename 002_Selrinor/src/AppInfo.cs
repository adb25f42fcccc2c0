/*
 * Keeps a small JSON record of the running app version, and a history of version changes, in
 * app_info.json under the user library. UpdateAppVersion loads the file through Init and DoLoad,
 * and starts from an empty object when loading fails. DoUpdateAppVersion then compares the stored
 * version with the running one. When they differ, it appends a history entry and writes the whole
 * object back through DoSave. All reads and writes go through the shared FileManager, and problems
 * are reported through a ref FError.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class AppInfo
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Holds the parsed file contents. The constructor sets it to an empty object and Init
        /// replaces it; an instance whose load failed is discarded, so any instance handed out has
        /// a non-null object here.
        /// </summary>
        private JObject json;

        public static bool UpdateAppVersion(ref FError error)
        {
            // Load errors go into a throwaway variable, so a missing or unparsable file leads to
            // starting from an empty record. As a result, error only ever carries a failure from
            // the save step.
            FError ignore = null;
            AppInfo appInfo = AppInfo.NewAppInfo(ref ignore);
            if (appInfo == null) {
                appInfo = new AppInfo();
            }
            return appInfo.DoUpdateAppVersion(ref error);
        }

        public static AppInfo NewAppInfo(ref FError error)
        {
            return new AppInfo().Init(ref error);
        }

        public string GetErrorDomain()
        {
            return "AppInfoErrorDomain";
        }

        public string AppVersion
        {
            get
            {
                try {
                    // Yields null while there is no app_version key yet, and DoUpdateAppVersion
                    // treats that as a version change.
                    return json.Value<string>("app_version");
                } catch (NullReferenceException) {
                    return null;
                }
            }
        }

        private AppInfo()
        {
            this.json = new JObject();
        }

        private AppInfo Init(ref FError error)
        {
            FError e = null;
            // On failure DoLoad returns null and fills e, which is logged and handed to the
            // caller.
            this.json = DoLoad(ref e);
            if (this.json == null) {
                log.Error("failed to read " + GetPath() + ": " + e.Description);
                error = e;
                return null;
            }
            return this;
        }

        private bool DoUpdateAppVersion(ref FError error)
        {
            string appVersion = AgentAppController.GetAppVersion();
            // Saves only when the stored version is missing or differs, for example stored 5.1.2
            // against running 5.1.3. Repeated launches of the same build leave the file untouched.
            if (AppVersion == null || !appVersion.Equals(AppVersion)) {
                json["app_version"] = appVersion;

                JArray appVersionHistoryJSON = null;
                try {
                    // The as cast gives null when the key is absent or holds a non-array value; a
                    // fresh array is started in that case.
                    appVersionHistoryJSON = json["app_version_history"] as JArray;
                } catch (Exception) {
                }
                if (appVersionHistoryJSON == null) {
                    appVersionHistoryJSON = new JArray();
                }

                JObject jo = new JObject();

                jo["version"] = appVersion;
                // Each entry records the version and the UTC time the change was detected. Entries
                // are appended and never removed here.
                jo["install_date"] = DateTime.UtcNow;

                appVersionHistoryJSON.Add(jo);
                json["app_version_history"] = appVersionHistoryJSON;

                // The in-memory object already holds the new version even if saving fails; only
                // the return value reports the failure.
                if (!DoSave(ref error)) {
                    return false;
                }
            }
            return true;
        }

        private JObject DoLoad(ref FError error)
        {
            using (MemoryStream outputStream = new MemoryStream()) {
                // The whole file is read into memory first; any read failure returns null with
                // error set by FileManager.
                if (!FileManager.SharedFileManager.GetContentsOfFile(GetPath(), outputStream, ref error)) {
                    return null;
                }
                try {
                    // The bytes are decoded as UTF-8 and must form a JSON object. A top-level
                    // array or invalid text throws, and the exception is turned into an FError
                    // with code -1.
                    return JObject.Parse(Encoding.UTF8.GetString(outputStream.ToArray()));
                } catch (Exception ex) {
                    log.Error("error parsing response as JSON: " + ex);
                    error = new FError(GetErrorDomain(), -1, "failed to parse " + GetPath() + ": " + ex.Message);
                    return null;
                }
            }
        }

        private bool DoSave(ref FError error)
        {
            string jsonString = json.ToString(Formatting.None);
            byte[] jsonData = Encoding.UTF8.GetBytes(jsonString);
            // Parent folders are created before writing, so the first save into an empty user
            // library can succeed.
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(GetPath(), ref error)) {
                return false;
            }
            // Passes the temp directory as the staging location for the atomic write, then places
            // the data at the app_info.json path.
            if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), jsonData, GetPath(), ref error)) {
                return false;
            }
            return true;
        }

        private string GetPath()
        {
            return UserLibrary.GetArqUserLibraryPath() + "/app_info.json";
        }
    }
}
