/*
 * Implements RemoteFS on OneDrive by forwarding each operation to a OneDrive client. The client is
 * created lazily by SetUp from the target's UUID and secret plus the shared OneDrive factory, and
 * every operation except the two restore methods calls SetUp first, returning false or null if it
 * fails. The existence check converts the client's nullable result into the
 * success-plus-ref-argument form the other methods use.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public class OneDriveRemoteFS : RemoteFS
    {
        /// <summary>
        /// Gives SetUp the UUID and secret for the client.
        /// </summary>
        private Target target;
        /// <summary>
        /// Created on first successful SetUp and kept for the life of this object.
        /// </summary>
        private OneDrive oneDrive;

        public OneDriveRemoteFS(Target theTarget)
        {
            target = theTarget;
        }

        public string GetErrorDomain()
        {
            return "OneDriveRemoteFSErrorDomain";
        }

        public bool Move(string theFromPath, string theToPath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return false;
            }
            return oneDrive.Move(theFromPath, theToPath, theTCD, ref error);
        }

        public List<string> GetContentsOfDirectory(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return oneDrive.GetContentsOfDirectory(thePath, theTCD, ref error);
        }

        /// <summary>
        /// Overload for callers that do not need the size; it is computed and discarded.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            UInt64 dataSize = 0;
            return FileExistsAtPath(ref exists, thePath, ref dataSize, theTCD, ref error);
        }

        public bool FileExistsAtPath(ref bool exists, string thePath, ref UInt64 dataSize, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return false;
            }
            // The client also reports directory status and modification date; both are ignored
            // here.
            bool isDir = false;
            UInt64 size = 0;
            DateTime? modDate = null;
            // A null result is treated as failure; true or false is the existence answer. On
            // failure exists and dataSize keep their incoming values, so a caller's dataSize of 0
            // stays 0.
            bool? success = oneDrive.FileExists(thePath, ref isDir, ref size, ref modDate, theTCD, ref error);
            if (success == null)
            {
                return false;
            }
            exists = (bool)success;
            // Size is copied out only after a non-null result.
            dataSize = size;
            return true;
        }

        public byte[] GetContentsOfFile(string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return oneDrive.GetContentsOfFile(thePath, theDTD, theTCD, ref error);
        }

        public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return false;
            }
            return oneDrive.Write(theData, thePath, theDTD, theTCD, ref error);
        }

        public bool Delete(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return false;
            }
            return oneDrive.RemoveItem(thePath, theTCD, ref error);
        }

        public List<S3ObjectMetadata> GetObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return oneDrive.GetObjectsAtPath(thePath, theTCD, ref error);
        }

        public List<string> GetPathsOfObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return oneDrive.GetPathsOfObjectsAtPath(thePath, theTCD, ref error);
        }

        public UInt64? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return oneDrive.FreeBytesAtPath(thePath, theTCD, ref error);
        }

        /// <summary>
        /// Not supported: always sets error with code -1 and returns false.
        /// </summary>
        public bool IsObjectRestored(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "GoogleDriveRemoteFS does not support IsObjectRestored");
            return false;
        }

        public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "GoogleDriveRemoteFS does not support RestoreObject");
            return false;
        }

        /// <summary>
        /// Builds the client only when oneDrive is null, so the secret is read at most once per
        /// successful setup. A null secret returns false with error as GetSecret left it; oneDrive
        /// stays null and the next call tries again.
        /// </summary>
        private bool SetUp(ref FError error)
        {
            if (oneDrive == null)
            {
                string theSecret = target.GetSecret(ref error);
                if (theSecret == null)
                {
                    return false;
                }

                oneDrive = new OneDrive(target.UUID, theSecret, OneDriveFactory.SharedOneDriveFactory);
            }
            return true;
        }
    }
}
