/*
 * Adapts a shared AmazonDrive client to the RemoteFS interface for one target. Each file operation
 * first calls SetUp. On first use, SetUp reads the target's secret and gets a client from
 * AmazonDriveFactory.SharedFactory keyed by the target UUID, and later calls reuse that client.
 * Client results and errors go straight back to the caller. The two restore operations always fail
 * with an error in this class's domain.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public class AmazonDriveRemoteFS : RemoteFS
    {
        /// <summary>
        /// Supplies the UUID and the secret that SetUp needs to obtain the client.
        /// </summary>
        private Target target;

        /// <summary>
        /// Stays null until a SetUp succeeds; if fetching the secret fails it remains null, so the
        /// next call tries again.
        /// </summary>
        private AmazonDrive amazonDrive;
        
        public AmazonDriveRemoteFS(Target theTarget) {
            target = theTarget;
        }
        
        #region RemoteFS members
        public string GetErrorDomain() {
            return "AmazonDriveRemoteFSErrorDomain";
        }
        public bool Move(string theFromPath, string theToPath, TargetConnectionDelegate theTCD, ref FError error) {
            // Every client-backed method starts with this guard; on failure the error set inside
            // SetUp is left for the caller and no client call is made.
            if (!SetUp(ref error)) {
                return false;
            }
            return amazonDrive.Move(theFromPath, theToPath, theTCD, ref error);
        }
        public List<string> GetContentsOfDirectory(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(ref error)) {
                return null;
            }
            return amazonDrive.GetContentsOfDirectory(thePath, theTCD, ref error);
        }
        public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            // Local placeholder so callers that don't need the size can share the full overload;
            // the size written into it is dropped.
            UInt64 dataSize = 0;
            return FileExistsAtPath(ref exists, thePath, ref dataSize, theTCD, ref error);
        }
        public bool FileExistsAtPath(ref bool exists, string thePath, ref UInt64 dataSize, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(ref error)) {
                return false;
            }
            // Removes a trailing slash so that a path such as "a/b/" is looked up as "a/b".
            thePath = Strings.GetStringByDeletingTrailingSlash(thePath);

            // isDir and lastModified exist only to fill the client's ref parameters; their
            // returned values are discarded, so only exists and dataSize reach the caller.
            Boolean isDir = false;
            DateTime lastModified;
            DateTime minDate = DateTime.MinValue;
            lastModified = minDate.ToUniversalTime();
            if (!amazonDrive.FileExists(ref exists, thePath, ref isDir, ref dataSize, ref lastModified, theTCD, ref error)) {
                return false;
            }
            return true;
        }
        public byte[] GetContentsOfFile(string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(ref error)) {
                return null;
            }
            return amazonDrive.GetContentsOfFile(thePath, theDTD, theTCD, ref error);
        }
        public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(ref error)) {
                return false;
            }
            return amazonDrive.Write(theData, thePath, theDTD, theTCD, ref error);
        }
        public bool Delete(String thePath, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(ref error)) {
                return false;
            }
            return amazonDrive.RemoveItem(thePath, theTCD, ref error);
        }
        public List<S3ObjectMetadata> GetObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(ref error)) {
                return null;
            }
            return amazonDrive.GetObjectsAtPath(thePath, theTCD, ref error);
        }
        public List<string> GetPathsOfObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(ref error)) {
                return null;
            }
            return amazonDrive.GetPathsOfObjectsAtPath(thePath, theTCD, ref error);
        }
        public UInt64? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            if (!SetUp(ref error)) {
                return null;
            }
            return amazonDrive.FreeBytesAtPath(thePath, theTCD, ref error);
        }
        public bool IsObjectRestored(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            // Fixed code -1 with a message naming the operation; restored is left as the caller
            // passed it.
            error = new FError(GetErrorDomain(), -1, "AmazonDriveRemoteFS does not support IsObjectRestored");
            return false;
        }
        public bool RestoreObject(string thePath, UInt32 theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
            error = new FError(GetErrorDomain(), -1, "AmazonDriveRemoteFS does not support RestoreObject");
            return false;
        }
        #endregion
        
        private bool SetUp(ref FError error) {
            if (amazonDrive == null) {
                // GetSecret reports its own failure through error; a null secret stops setup
                // before any client is requested.
                String secret = target.GetSecret(ref error);
                if (secret == null) {
                    return false;
                }
                // The client is obtained from a shared factory keyed by the target UUID rather
                // than constructed here.
                amazonDrive = AmazonDriveFactory.SharedFactory.GetAmazonDrive(target.UUID, secret);
            }
            return true;
        }
    }
}
