/*
 * Implements TargetConnection for SFTP targets by pairing an SFTPRemoteFS with a
 * BaseTargetConnection that handles most calls. The SFTPRemoteFS is given a temp directory under
 * the endpoint's path. Most methods forward their arguments, delegates and error reference
 * unchanged. GetObjectsBySHA1 is the exception: it lists everything under the computer's objects
 * folder and rebuilds a 40-character key for each object. That key may be split across one, two or
 * three trailing path components, and any other shape is logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using System.Web;

namespace Selrinor
{
    public class SFTPTargetConnection : TargetConnection {
        /// <summary>
        /// Class-wide logger, used here only for the unexpected-path warning in GetObjectsBySHA1.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        private SFTPRemoteFS sftpRemoteFS;
        private BaseTargetConnection baseTargetConnection;
        
        public SFTPTargetConnection(Target theTarget) {
            // AbsolutePath is used as is here, while GetObjectsBySHA1 URL-decodes the same value
            // before building its prefix.
            string subdirectory = theTarget.Endpoint.AbsolutePath;
            // A root endpoint becomes empty so the temp path is "/temp" rather than "//temp"; an
            // endpoint path of "/backups" gives "/backups/temp".
            if (subdirectory.Equals("/")) {
                subdirectory = "";
            }
            sftpRemoteFS = new SFTPRemoteFS(theTarget, subdirectory + "/" + "temp");
            // Must come after sftpRemoteFS is assigned, since that instance is what
            // BaseTargetConnection works through.
            baseTargetConnection = new BaseTargetConnection(theTarget, sftpRemoteFS);
        }
        
        // TargetConnection
        public List<string> GetComputerUUIDs(TargetConnectionDelegate theTCD, ref FError error) {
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
            return baseTargetConnection.FreeBytesAtPath(thePath, theTCD, ref error);
        }
        public Dictionary<string, S3ObjectMetadata> GetObjectsBySHA1(Uri theEndpoint, bool isGlacier, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            // Decoding turns percent-escapes in the endpoint, such as %20, into literal characters
            // in the listing prefix.
            string endpointPath = HttpUtility.UrlDecode(theEndpoint.AbsolutePath);
            if (endpointPath.Equals("/")) {
                endpointPath = "";
            }
            // Example: endpoint path "/backups" and computer UUID U give "/backups/U/objects/"; a
            // root endpoint gives "/U/objects/".
            string prefix = endpointPath + "/" + theComputerUUID + "/objects/";
            
            List<S3ObjectMetadata> ret = baseTargetConnection.GetObjectsWithPrefix(prefix, theTCD, ref error);
            // Null means the listing failed and error is already set; an empty listing returns an
            // empty dictionary.
            if (ret == null) {
                return null;
            }
            Dictionary<string, S3ObjectMetadata> result = new Dictionary<string, S3ObjectMetadata>();
            foreach (S3ObjectMetadata omd in ret) {
                // Splitting on '/' keeps empty strings for leading or doubled slashes; only the
                // last three components are ever read.
                string[] components = omd.Path.Split(new Char[] { '/' });
                string lastPathComponent = components[components.Length - 1];
                // Length 40 means the whole key is the file name, as in objects/<40 chars>.
                if (lastPathComponent.Length == 40) {
                    // expect blob identifier
                    result.Add(lastPathComponent, omd);
                } else if (lastPathComponent.Length == 38) {
                    // second to last component holds the first two hex chars
                    string secondToLastComponent = components[components.Length - 2];
                    // For example, objects/ab/<38 chars> yields "ab" followed by the 38
                    // characters. The folder name's length is not checked, so the result has 40
                    // characters only when that name has 2.
                    string blobIdentifier = secondToLastComponent + lastPathComponent;
                    // As in every branch, Dictionary.Add throws ArgumentException if two paths
                    // rebuild the same key.
                    result.Add(blobIdentifier, omd);
                } else if (lastPathComponent.Length == 36) {
                    // third and second to last components hold the first four hex chars
                    string thirdToLastComponent = components[components.Length - 3];
                    string secondToLastComponent = components[components.Length - 2];
                    string finalComponent = components[components.Length - 1];
                    // For example, objects/ab/cd/<36 chars> yields "abcd" followed by the 36
                    // characters; finalComponent is the same string as lastPathComponent.
                    string blobIdentifier = thirdToLastComponent + secondToLastComponent + finalComponent;
                    result.Add(blobIdentifier, omd);
                } else {
                    // A file name of any other length is logged and left out of the result; the
                    // call itself still succeeds.
                    log.Warn("unexpected last path component of " + omd.Path);
                }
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
            return baseTargetConnection.IsObjectRestored(ref restored, thePath, theTCD, ref error);
        }
        public bool RestoreObject(string thePath, UInt32 theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
            return baseTargetConnection.RestoreObject(thePath, theDays, ref alreadyRestoredOrRestoring, theTCD, ref error);
        }
        public List<string> GetPathsWithPrefix(string thePrefix, TargetConnectionDelegate theTCD, ref FError error) {
            // Forwarded unchanged; unlike GetObjectsBySHA1, the prefix is used exactly as the
            // caller gives it.
            return baseTargetConnection.GetPathsWithPrefix(thePrefix, theTCD, ref error);
        }
    }
}
