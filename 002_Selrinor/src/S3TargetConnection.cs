/*
 * Implements TargetConnection for S3 targets by pairing an S3RemoteFS with a BaseTargetConnection
 * built over it. Nearly every method forwards its arguments, delegates and error reference
 * unchanged to that BaseTargetConnection, so the S3-specific behaviour comes through the remote
 * file system it was given. GetObjectsBySHA1 is the one method with its own logic. It builds a key
 * prefix from the endpoint path, an optional glacier segment and the computer UUID, then indexes
 * the listed objects by their last path component.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
    public class S3TargetConnection : TargetConnection {
        /// <summary>
        /// Built from the same target in the constructor and handed to baseTargetConnection; this
        /// class makes no direct calls on it afterwards.
        /// </summary>
        private S3RemoteFS s3RemoteFS;
        /// <summary>
        /// Receives every TargetConnection call made on this object.
        /// </summary>
        private BaseTargetConnection baseTargetConnection;
        
        public S3TargetConnection(Target theTarget) {
            s3RemoteFS = new S3RemoteFS(theTarget);
            // Must follow the line above, because BaseTargetConnection takes the s3RemoteFS
            // instance and would otherwise be given null.
            baseTargetConnection = new BaseTargetConnection(theTarget, s3RemoteFS);
        }
        
        // TargetConnection methods
        public List<string> GetComputerUUIDs(TargetConnectionDelegate theTCD, ref FError error) {
            // The computer, bucket and salt operations from here through GetSaltData are forwarded
            // as they are; this class builds no paths for them.
            return baseTargetConnection.GetComputerUUIDs(theTCD, ref error);
        }
        public byte[] GetComputerInfo(String theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.GetComputerInfo(theComputerUUID, theTCD, ref error);
        }
        public bool SaveComputerInfo(byte[] theData, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.SaveComputerInfo(theData, theComputerUUID, theTCD, ref error);
        }
        public List<string> GetBucketUUIDs(string theComputerUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.GetBucketUUIDs(theComputerUUID, theIsDeleted, theTCD, ref error);
        }
        public byte[] GetBucketPlistData(string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.GetBucketPlistData(theComputerUUID, theBucketUUID, theIsDeleted, theTCD, ref error);
        }
        public bool SaveBucketPlistData(byte[] theData, string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.SaveBucketPlistData(theData, theComputerUUID, theBucketUUID, theIsDeleted, theTCD, ref error);
        }
        public bool DeleteBucketPlistData(string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.DeleteBucketPlistData(theComputerUUID, theBucketUUID, theIsDeleted, theTCD, ref error);
        }
        public bool SetSaltData(byte[] theSaltData, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.SetSaltData(theSaltData, theComputerUUID, theTCD, ref error);
        }
        public byte[] GetSaltData(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.GetSaltData(theComputerUUID, theTCD, ref error);
        }
        public UInt64? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            // Free space is queried through BaseTargetConnection rather than through s3RemoteFS
            // directly, as with every other forwarded call here.
            return baseTargetConnection.FreeBytesAtPath(thePath, theTCD, ref error);
        }
        public List<string> GetPathsWithPrefix(string thePrefix, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.GetPathsWithPrefix(thePrefix, theTCD, ref error);
        }
        public Dictionary<string, S3ObjectMetadata> GetObjectsBySHA1(Uri theEndpoint, bool isGlacier, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            // For computer UUID U with isGlacier true, the prefix is Uris.GetPath(endpoint) +
            // "/glacier/U/objects/"; with isGlacier false it is Uris.GetPath(endpoint) +
            // "/U/objects/". No slash normalisation happens here, so the exact result depends on
            // what Uris.GetPath returns.
            string prefix = Uris.GetPath(theEndpoint) + "/" + (isGlacier ? "glacier/" : "") + theComputerUUID + "/objects/";
            List<S3ObjectMetadata> ret = baseTargetConnection.GetObjectsWithPrefix(prefix, theTCD, ref error);
            // Null means the listing failed and error is already set; an empty listing instead
            // gives an empty dictionary.
            if (ret == null) {
                return null;
            }
            Dictionary<string, S3ObjectMetadata> result = new Dictionary<string, S3ObjectMetadata>();
            foreach (S3ObjectMetadata omd in ret) {
                // Dictionary.Add throws ArgumentException if two listed objects share the same
                // last path component.
                result.Add(Strings.GetLastPathComponent(omd.Path), omd);
            }
            return result;
        }
        public bool RemoveItemAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.RemoveItemAtPath(thePath, theTCD, ref error);
        }
        public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.FileExistsAtPath(ref exists, thePath, theTCD, ref error);
        }
        public bool FileExistsAtPath(ref bool exists, string thePath, ref UInt64 dataSize, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.FileExistsAtPath(ref exists, thePath, ref dataSize, theTCD, ref error);
        }
        public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.Write(theData, thePath, theDTD, theTCD, ref error);
        }
        public byte[] GetContentsOfFile(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.GetContentsOfFile(thePath, theTCD, ref error);
        }
        public bool IsObjectRestoredAtPath(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
            // The TargetConnection name IsObjectRestoredAtPath maps to
            // BaseTargetConnection.IsObjectRestored, with arguments passed through unchanged.
            return baseTargetConnection.IsObjectRestored(ref restored, thePath, theTCD, ref error);
        }
        public bool RestoreObject(string thePath, UInt32 theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.RestoreObject(thePath, theDays, ref alreadyRestoredOrRestoring, theTCD, ref error);
        }
    }
}
