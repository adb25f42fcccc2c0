/*
 * Adapts a GoogleDrive client to the RemoteFS operations for one Target. Each supported call first
 * runs SetUp, which builds the client on first use and keeps it in a field for later calls. If the
 * target's secret can't be read, the call fails with the error that GetSecret set. Most calls then
 * hand their arguments and delegates straight to the client. FileExistsAtPath is the exception: it
 * turns the client's three-way answer into a bool result plus out values. The two restore
 * operations always fail with an error.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Security.Cryptography;
using Selrinor;

namespace Selrinor
{
    class GoogleDriveRemoteFS : RemoteFS
    {
        public GoogleDriveRemoteFS(Target theTarget)
        {
            this.target = theTarget;
        }

        #region RemoteFS
        public string GetErrorDomain() { return "GoogleDriveRemoteFSErrorDomain"; }

        public List<string> GetContentsOfDirectory(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!this.SetUp(ref error))
            {
                return null;
            }
            return this.googleDrive.GetContentsOfDirectory(thePath, theTCD, ref error);
        }

        /// <summary>
        /// Passes a throwaway size variable to the fuller overload, so callers that only want
        /// existence need not supply one.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            UInt64 dummyDataSize = 0;
            return this.FileExistsAtPath(ref exists, thePath, ref dummyDataSize, theTCD, ref error);
        }
        public bool FileExistsAtPath(ref bool exists, string thePath, ref ulong dataSize, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!this.SetUp(ref error))
            {
                return false;
            }

            // isDir and fileMTime only receive the client's output and are not read afterwards;
            // fileSize is the one value passed back.
            bool isDir = false;
            Int64 fileSize = 0;
            DateTime fileMTime = DateTime.MinValue.ToUniversalTime();
            // The client answers in three states: null means the lookup itself failed and error
            // says why, while true or false is the existence answer.
            Nullable<bool> ret = this.googleDrive.FileExists(thePath, ref isDir, ref fileSize, ref fileMTime, theTCD, ref error);
            // exists and dataSize are written only on success, so on failure the caller's
            // variables keep whatever they held before.
            if (!ret.HasValue)
            {
                return false;
            }
            exists = ret.Value;
            // The client's signed size is cast to the unsigned type the RemoteFS signature uses;
            // for example 1024 stays 1024.
            dataSize = (ulong)fileSize;
            return true;
        }

        public byte[] GetContentsOfFile(string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return this.googleDrive.GetContentsOfFile(thePath, theDTD, theTCD, ref error);
        }

        public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return false;
            }
            // Every upload is labelled with the fixed content type binary/octet-stream, whatever
            // the bytes are.
            return this.googleDrive.Write(theData, "binary/octet-stream", thePath, theDTD, theTCD, ref error);
        }

        public bool Delete(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!this.SetUp(ref error))
            {
                return false;
            }
            return this.googleDrive.RemoveItem(thePath, theTCD, ref error);
        }

        public List<S3ObjectMetadata> GetObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!this.SetUp(ref error))
            {
                return null;
            }
            return this.googleDrive.GetObjectsAtPath(thePath, theTCD, ref error);
        }

        public List<string> GetPathsOfObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!this.SetUp(ref error))
            {
                return null;
            }
            return this.googleDrive.GetPathsOfObjectsAtPath(thePath, theTCD, ref error);
        }

        public UInt64? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!this.SetUp(ref error))
            {
                return null;
            }
            return this.googleDrive.FreeBytesAtPath(thePath, theTCD, ref error);
        }
        /// <summary>
        /// Fails at once without running SetUp, so no secret is fetched and no client is built.
        /// </summary>
        public bool IsObjectRestored(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "GoogleDriveRemoteFS does not support IsObjectRestored");
            return false;
        }
        public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "GoogleDriveRemoteFS does not support RestoreObject");
            return false;
        }
        #endregion

        #region Private
        /// <summary>
        /// Builds the client only while googleDrive is null; later calls find it set and return
        /// true straight away. If GetSecret fails, the field stays null, so the next call tries
        /// again from scratch. User info in a URI is percent-encoded, so it is decoded first; for
        /// example a%40b becomes a@b.
        /// </summary>
        private bool SetUp(ref FError error)
        {
            if (this.googleDrive == null)
            {
                string password = this.target.GetSecret(ref error);
                if (password == null)
                {
                    return false;
                }
                this.googleDrive = new GoogleDrive(this.target.UUID, HttpUtility.UrlDecode(this.target.Endpoint.UserInfo), password);
            }
            return true;
        }
        #endregion

        /// <summary>
        /// Supplies the UUID, endpoint user info and secret that SetUp reads.
        /// </summary>
        private Target target;
        /// <summary>
        /// Null until the first successful SetUp; after that it is shared by every call on this
        /// instance.
        /// </summary>
        private GoogleDrive googleDrive;
    }
}
