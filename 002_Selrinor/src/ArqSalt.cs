/*
 * Obtains the salt for one computer UUID at one backup target and keeps a copy in a per-user cache
 * file. GetSaltData reads the cache first and asks the target only when the cache read fails,
 * writing what it gets back into the cache. EnsureSaltExistsAtTarget works the other way: when the
 * target has no salt, it pushes the cached copy up to the target. Each call opens its own
 * TargetConnection and reports failure through the ref FError.
 */
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using Selrinor;

namespace Selrinor {
    public class ArqSalt {
        private const int SALT_LENGTH = 8;

        public ArqSalt(Target theTarget, string theComputerUUID) {
            this.target = theTarget;
            this.computerUUID = theComputerUUID;
        }

        public Target Target { get { return this.target; } }
        public string ComputerUUID { get { return computerUUID; } }

        public string GetErrorDomain() {
            return "ArqSaltErrorDomain";
        }

        /// <summary>
        /// Returns true at once when the target already has salt; in that case the cache is neither
        /// read nor written.
        /// </summary>
        public bool EnsureSaltExistsAtTarget(TargetConnectionDelegate theTCD, ref FError error) {
            TargetConnection tc = TargetConnection.NewTargetConnection(this.target, ref error);
            if (tc == null) {
                return false;
            }

            FError myErr = null;
            byte[] saltData = tc.GetSaltDataForComputerUUID(this.computerUUID, theTCD, ref myErr);
            if (saltData == null) {
                // Only error code -2 leads on to the cache; any other code is logged and handed
                // back to the caller.
                if (myErr.Code != -2) {
                    log.Error("error getting salt from target: " + myErr);
                    error = myErr;
                    return false;
                }

                // Check local cache.
                using(MemoryStream ms = new MemoryStream()) {
                    // A failed read leaves saltData null and puts the cache error into myErr,
                    // which the next check inspects.
                    if (FileManager.SharedFileManager.GetContentsOfFile(GetLocalPath(), ms, ref myErr)) {
                        saltData = ms.ToArray();
                    }
                }

                if (saltData == null) {
                    if (myErr.Code != -2) {
                        log.Error("error reading cached salt file: " + myErr);
                    }
                    error = new FError(this.GetErrorDomain(), -1, "salt data not found at target or in cache");
                    return false;
                }

                // Uploads the cached bytes so that later reads from the target find them.
                if (!tc.SetSaltDataForComputerUUID(saltData, this.computerUUID, theTCD, ref error)) {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// A cache hit never touches the target; on a miss, the error from the cache read may be
        /// replaced by the outcome of the target call.
        /// </summary>
        public byte[] GetSaltData(TargetConnectionDelegate theTCD, ref FError error) {
            byte[] ret = null;
            using(MemoryStream ms = new MemoryStream()) {
                if (!FileManager.SharedFileManager.GetContentsOfFile(this.GetLocalPath(), ms, ref error)) {
                    ret = this.GetSaltDataFromTarget(theTCD, ref error);
                } else {
                    ret = ms.ToArray();
                }
            }
            return ret;
        }

        private byte[] CreateRandomSalt() {
            byte[] ret = new byte[SALT_LENGTH];
            // Fills SALT_LENGTH (8) bytes from the platform's cryptographic random generator.
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) {
                random.GetBytes(ret);
            }
            return ret;
        }

        private byte[] GetSaltDataFromTarget(TargetConnectionDelegate theTCD, ref FError error) {
            byte[] saltData = null;
            TargetConnection tc = TargetConnection.NewTargetConnection(this.target, ref error);
            if (tc == null) {
                return null;
            }

            saltData = tc.GetSaltDataForComputerUUID(this.computerUUID, theTCD, ref error);
            if (saltData != null) {
                // Write salt data to local cache.
                FError myErr = null;
                // Creates the parent folders first, then writes the file through the temp
                // directory; a caching failure is only logged, so the caller still gets the salt.
                if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(this.GetLocalPath(), ref myErr)
                    || !FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), saltData, this.GetLocalPath(), ref myErr)) {
                    log.Error("error caching salt data to " + this.GetLocalPath() + ": " + myErr);
                }
            }

            return saltData;
        }

        private string GetLocalPath() {
            // For example, target UUID T and computer UUID C give <library>/Cache/T/C/salt.dat.
            return UserLibrary.GetArqUserLibraryPath() + "/Cache/" + this.target.UUID + "/" + this.computerUUID + "/salt.dat";
        }

        private Target target = null;
        private string computerUUID = null;

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
