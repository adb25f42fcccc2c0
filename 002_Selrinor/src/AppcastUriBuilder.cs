/*
 * Holds the appcast update URL in a StringBuilder that the constructor fills and GetUriString
 * returns. GetBase64EncodedLicenseInfo builds a JSON report of the OS version and, for each target
 * with a computer UUID, the backup set size keyed by the endpoint's URI scheme. The JSON is
 * gzip-compressed, encrypted with a key derived from the constant password and salt, and
 * base64-encoded. Any failure returns null with an FError.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;

namespace Selrinor
{
    public class AppcastUriBuilder
    {
        public static string AppcastUriString
        {
            get
            {
                return "https://updates.example/download/arq5windows.xml";
            }
        }

        private const string ENCRYPTION_PASSWORD = "<encryption-password>";
        private const string ENCRYPTION_SALT = "<encryption-salt>";

        public AppcastUriBuilder()
        {
            str.Append(AppcastUriString);
        }

        public string GetUriString()
        {
            return str.ToString();
        }

        private string GetBase64EncodedLicenseInfo(ref FError error)
        {
            FError theError = null;
            try
            {
                Dictionary<string, object> jsDict = new Dictionary<string, object>();

                jsDict.Add("osVersion", System.Environment.OSVersion.ToString());

                bool isLicensed = false;
                bool isRevokedLicenseKey = false;
                UInt32 numComputersSerialNumberHasBeenUsedOn = 0;
                // The license flags are read only for success; a failed read aborts the report.
                if (!AppConfig.Shared.IsLicensed(ref isLicensed, ref isRevokedLicenseKey, ref numComputersSerialNumberHasBeenUsedOn, ref error))
                {
                    return null;
                }

                foreach (Target target in TargetFactory.SharedTargetFactory.GetSortedTargets())
                {
                    string computerUUID = null;
                    // A lookup error with code -2 is tolerated; computerUUID stays null and the
                    // target adds nothing.
                    if (!AppConfig.Shared.GetComputerUUIDForTargetUUID(target.UUID, ref computerUUID, ref theError) && theError.Code != -2)
                    {
                        error = theError;
                        return null;
                    }

                    if (computerUUID != null)
                    {
                        BackupSetSize backupSetSize = BackupSetSize.GetBackupSetSize(target.UUID, computerUUID, ref theError);
                        // When the size cannot be read, the error description is stored under the
                        // scheme in place of a size.
                        if (backupSetSize == null)
                        {
                            // Dictionary.Add throws on a repeated key, so a second target with the
                            // same scheme ends in the catch block below and returns null with an
                            // FError.
                            jsDict.Add(target.Endpoint.Scheme, theError.Description);
                        }

                        else
                        {
                            jsDict.Add(target.Endpoint.Scheme, backupSetSize.TotalSize);
                        }
                    }
                }

                string jsonString = JsonConvert.SerializeObject(jsDict);
                byte[] jsonData = Encoding.UTF8.GetBytes(jsonString);

                byte[] compressedData = null;
                using (MemoryStream readStream = new MemoryStream(jsonData), writeStream = new MemoryStream())
                {
                    // Compresses the whole UTF-8 JSON buffer with gzip into writeStream.
                    if (!MemoryStreams.CompressIntoBuffer(readStream, 0, readStream.Length, BlobKey.BlobKeyCompressionType.BlobKeyCompressionGzip, writeStream, ref error))
                    {
                        return null;
                    }
                    compressedData = writeStream.ToArray();
                }

                byte[] encryptedData = Encrypt(compressedData, ref error);
                if (encryptedData == null)
                {
                    return null;
                }
                string encoded = Bytes.EncodeBase64(encryptedData);

                return encoded;
            }
            catch (Exception e)
            {
                error = new FError("AppcastUriBuilderErrorDomain", -1, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Derives a key from the constant password and UTF-8 salt on each call, and returns the
        /// encrypted bytes or null with error set.
        /// </summary>
        private byte[] Encrypt(byte[] theData, ref FError error)
        {
            CryptoKey cryptoKey = new CryptoKey(ENCRYPTION_PASSWORD, Encoding.UTF8.GetBytes(ENCRYPTION_SALT));

            using (MemoryStream readStream = new MemoryStream(theData), writeStream = new MemoryStream())
            {
                if (!cryptoKey.EncryptIntoBuffer(readStream, 0, readStream.Length, writeStream, ref error))
                {
                    return null;
                }

                return writeStream.ToArray();
            }
        }

        /// <summary>
        /// Starts empty and is given the appcast URL by the constructor, so GetUriString returns
        /// that URL.
        /// </summary>
        private StringBuilder str = new StringBuilder();
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
