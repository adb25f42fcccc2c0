/*
 * Gives SFTP targets the RemoteFS call shape. Every operation except FreeBytesAtPath sets error to
 * an FError in this class's error domain with code -1. It then returns the failure value for its
 * type: null for lists and data, false for bool results. Nothing here opens a connection, reads
 * the target's secret or touches the temporary directory, so calls have no side effects beyond
 * error.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public class SFTPRemoteFS : RemoteFS
    {
        /// <summary>
        /// Only stores the two arguments; nothing is opened or checked here, so a bad target
        /// surfaces only when it is used.
        /// </summary>
        public SFTPRemoteFS(Target theTarget, string theTempDir)
        {
            this.target = theTarget;
            this.tempDir = theTempDir;
        }
        #region RemoteFS
        public string GetErrorDomain() { return "SFTPRemoteFSErrorDomain"; }

        public List<string> GetContentsOfDirectory(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "SFTPRemoteFS.GetContentsOfDirectory not implemented yet!");
            return null;
        }

        /// <summary>
        /// Passes a throwaway size to the fuller overload, so it returns the same error and false.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            UInt64 dummyDataSize = 0;
            return this.FileExistsAtPath(ref exists, thePath, ref dummyDataSize, theTCD, ref error);
        }
        /// <summary>
        /// exists and dataSize are never written, so callers must check the return value before
        /// reading them.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, ref ulong dataSize, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "SFTPRemoteFS.FileExistsAtPath not implemented yet!");
            return false;
        }

        public byte[] GetContentsOfFile(string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "SFTPRemoteFS.GetContentsOfFile not implemented yet!");
            return null;
        }

        public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "SFTPRemoteFS.Write not implemented yet!");
            return false;
        }

        public bool Delete(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "SFTPRemoteFS.Delete not implemented yet!");
            return false;
        }

        public List<S3ObjectMetadata> GetObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "SFTPRemoteFS.GetObjectsAtPath not implemented yet!");
            return null;
        }

        public List<string> GetPathsOfObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "SFTPRemoteFS.GetPathsOfObjectsAtPath not implemented yet!");
            return null;
        }

        /// <summary>
        /// Unlike the other members, this reports success: it returns UInt64.MaxValue, meaning no
        /// space limit, and leaves error untouched.
        /// </summary>
        public UInt64? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return UInt64.MaxValue;
        }

        /// <summary>
        /// The message says the operation is not supported, while the other members word their
        /// messages differently; both use code -1.
        /// </summary>
        public bool IsObjectRestored(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "SFTPRemoteFS does not support IsObjectRestored");
            return false;
        }

        public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(this.GetErrorDomain(), -1, "SFTPRemoteFS does not support RestoreObject");
            return false;
        }
        #endregion

        /// <summary>
        /// Kept for the lifetime of the instance; no member reads it.
        /// </summary>
        private Target target;
        private string tempDir;
    }
}
