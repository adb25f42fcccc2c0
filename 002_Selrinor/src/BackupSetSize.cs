/*
 * Caches the byte totals of one backup set (objects, glacier objects and packsets) as a small JSON
 * file under the user library. GetBackupSetSize reads and parses that file into an instance, and
 * Save serializes an instance back to the same file with an atomic write. Both locate the file
 * through GetCachePath, so a size that was saved is found again by the same target and computer
 * UUID pair.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Selrinor
{
    public class BackupSetSize
    {
        private string targetUUID;
        private string computerUUID;
        private ulong objectsSize;
        private ulong glacierObjectsSize;
        private ulong packsetsSize;

        public static string GetErrorDomain()
        {
            return "BackupSetSizeErrorDomain";
        }

        /// <summary>
        /// Returns null with error set when the file can't be read or parsed.
        /// </summary>
        public static BackupSetSize GetBackupSetSize(string theTargetUUID, string theComputerUUID, ref FError error)
        {
            string targetCachePath = GetCachePath(theTargetUUID, theComputerUUID);

            using (MemoryStream ms = new MemoryStream())
            {
                if (!FileManager.SharedFileManager.GetContentsOfFile(targetCachePath, ms, ref error))
                {
                    // Only a -2 from the file manager is relabelled in this class's domain; any
                    // other read error goes back to the caller as the file manager set it.
                    if (error.Code == -2)
                    {
                        // File not found: backup set size is not cached.
                        error = new FError(BackupSetSize.GetErrorDomain(), -2, "sizes file not found");
                    }
                    return null;
                }

                // The file is decoded as UTF-8, which matches the encoding Save writes.
                string jsonString = Encoding.UTF8.GetString(ms.ToArray());
                try
                {
                    // Each key must be present and convertible to ulong; any exception from
                    // parsing or conversion becomes code -1 carrying the exception message.
                    JToken json = JToken.Parse(jsonString);
                    ulong theObjectsSize = json["objectsSize"].Value<ulong>();
                    ulong theGlacierObjectsSize = json["glacierObjectsSize"].Value<ulong>();
                    ulong thePacksetsSize = json["packsetsSize"].Value<ulong>();
                    // totalSize is read but not kept; TotalSize recomputes the sum from the three
                    // parts.
                    json["totalSize"].Value<ulong>();
                    return new BackupSetSize(theTargetUUID, theComputerUUID, theObjectsSize, theGlacierObjectsSize, thePacksetsSize);
                }
                catch (Exception exc)
                {
                    error = new FError(BackupSetSize.GetErrorDomain(), -1, exc.Message);
                    return null;
                }
            }
        }

        public BackupSetSize(string theTargetUUID, string theComputerUUID, ulong theObjectsSize, ulong theGlacierObjectsSize, ulong thePacksetsSize)
        {
            targetUUID = theTargetUUID;
            computerUUID = theComputerUUID;
            objectsSize = theObjectsSize;
            glacierObjectsSize = theGlacierObjectsSize;
            packsetsSize = thePacksetsSize;
        }

        public ulong TotalSize
        {
            get
            {
                // For example, 100 + 20 + 5 gives 125, and Save writes this sum as the totalSize
                // field.
                return objectsSize + glacierObjectsSize + packsetsSize;
            }
        }

        public bool Save(ref FError error)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("objectsSize", objectsSize);
            dict.Add("glacierObjectsSize", glacierObjectsSize);
            dict.Add("packsetsSize", packsetsSize);
            // totalSize goes into the file, but GetBackupSetSize keeps only the three parts when
            // it reads the file back.
            dict.Add("totalSize", TotalSize);
            try
            {
                string jsonString = JsonConvert.SerializeObject(dict);
                byte[] data = Encoding.UTF8.GetBytes(jsonString);
                string targetCachePath = GetCachePath(targetUUID, computerUUID);
                // The write goes through the file manager's atomic write, with the temp directory
                // passed in, and its result and error are returned directly.
                return FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), data, targetCachePath, ref error);
            }
            catch (Exception exc)
            {
                error = new FError(BackupSetSize.GetErrorDomain(), -1, exc.Message);
                return false;
            }
        }

        private static string GetCachePath(string theTargetUUID, string theComputerUUID)
        {
            // For target T and computer C this gives <user library>/Cache/T/C/totalsize.json; the
            // UUIDs are inserted as they are, joined with forward slashes.
            return UserLibrary.GetArqUserLibraryPath() + "/Cache" + "/" + theTargetUUID + "/" + theComputerUUID + "/totalsize.json";
        }
    }
}
