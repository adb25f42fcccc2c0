/*
 * Exposes a Google Cloud Storage target as a TargetConnection by building a GCSRemoteFS from the
 * target and wrapping it in the shared BaseTargetConnection. Every method except GetObjectsBySHA1
 * forwards its arguments, ref outputs and error included, to the base and returns the base's
 * result as is. GetObjectsBySHA1 lists the computer's objects folder through the base and keys
 * each entry by its last path component alone. It does no length check and does not reassemble
 * names split across directories.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Web;
using log4net;

namespace Selrinor
{
    /// <summary>
    /// Google Cloud Storage target connection impl.
    /// </summary>
    public class GCSTargetConnection : TargetConnection
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created from the target and passed to baseTargetConnection in the constructor.
        /// </summary>
        private GCSRemoteFS gcsRemoteFS;
        /// <summary>
        /// All interface calls are delegated to this helper, which is set once in the constructor.
        /// </summary>
        private BaseTargetConnection baseTargetConnection;

        /// <summary>
        /// The remote FS is created first because the base constructor needs it; both share the
        /// same Target.
        /// </summary>
        public GCSTargetConnection(Target theTarget)
        {
            gcsRemoteFS = new GCSRemoteFS(theTarget);
            baseTargetConnection = new BaseTargetConnection(theTarget, gcsRemoteFS);
        }

        #region TargetConnection interface impl
        /// <summary>
        /// Forwarders pass error by ref, so whatever the base records is what the caller sees.
        /// </summary>
        public List<string> GetComputerUUIDs(TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.GetComputerUUIDs(theTCD, ref error);
        }
        public byte[] GetComputerInfo(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.GetComputerInfo(theComputerUUID, theTCD, ref error);
        }
        public bool SaveComputerInfo(byte[] theData, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.SaveComputerInfo(theData, theComputerUUID, theTCD, ref error);
        }
        public List<string> GetBucketUUIDs(string theComputerUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.GetBucketUUIDs(theComputerUUID, theIsDeleted, theTCD, ref error);
        }

        public byte[] GetBucketPlistData(string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.GetBucketPlistData(theComputerUUID, theBucketUUID, theIsDeleted, theTCD, ref error);
        }

        public bool SaveBucketPlistData(byte[] theData, string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.SaveBucketPlistData(theData, theComputerUUID, theBucketUUID, theIsDeleted, theTCD, ref error);
        }

        public bool DeleteBucketPlistData(string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.DeleteBucketPlistData(theComputerUUID, theBucketUUID, theIsDeleted, theTCD, ref error);
        }
        public bool SetSaltData(byte[] theSaltData, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.SetSaltData(theSaltData, theComputerUUID, theTCD, ref error);
        }
        public byte[] GetSaltData(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.GetSaltData(theComputerUUID, theTCD, ref error);
        }

        /// <summary>
        /// The nullable result is returned exactly as the base gives it.
        /// </summary>
        public ulong? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.FreeBytesAtPath(thePath, theTCD, ref error);
        }

        /// <summary>
        /// Builds a map from each listed object's last path component to its metadata, or returns
        /// null when the listing is null.
        /// </summary>
        public Dictionary<string, S3ObjectMetadata> GetObjectsBySHA1(Uri theEndpoint, bool isGlacier, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
        {
            // Example: if Uris.GetPath returns /backup and the computer UUID is U, the listing
            // prefix is /backup/U/objects/.
            string objectsPath = Uris.GetPath(theEndpoint) + "/" + theComputerUUID + "/objects/";
            List<S3ObjectMetadata> metadataArray = baseTargetConnection.GetObjectsWithPrefix(objectsPath, theTCD, ref error);
            // A null listing is passed up as null, with error left as the base set it; an empty
            // listing gives an empty dictionary.
            if (metadataArray == null)
            {
                return null;
            }
            Dictionary<string, S3ObjectMetadata> metadataBySHA1 = new Dictionary<string, S3ObjectMetadata>();
            foreach (S3ObjectMetadata metadata in metadataArray)
            {
                // Only the final component is used, so an object stored at .../objects/ab/<rest>
                // would be keyed by <rest> alone.
                string last = Strings.GetLastPathComponent(metadata.Path);
                // Add throws ArgumentException when two listed paths share a last component, which
                // aborts the call; GoogleDriveTargetConnection instead logs and skips repeats.
                metadataBySHA1.Add(last, metadata);
            }
            return metadataBySHA1;
        }

        public List<string> GetPathsWithPrefix(string thePrefix, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.GetPathsWithPrefix(thePrefix, theTCD, ref error);
        }

        public bool RemoveItemAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.RemoveItemAtPath(thePath, theTCD, ref error);
        }

        /// <summary>
        /// exists and the bool result are separate outputs, both filled in by the base.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.FileExistsAtPath(ref exists, thePath, theTCD, ref error);
        }

        /// <summary>
        /// This overload also passes dataSize by ref for the base to set.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, ref ulong dataSize, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.FileExistsAtPath(ref exists, thePath, ref dataSize, theTCD, ref error);
        }

        /// <summary>
        /// theDTD goes to the base along with the data, and this class adds no transfer handling of
        /// its own.
        /// </summary>
        public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.Write(theData, thePath, theDTD, theTCD, ref error);
        }

        public byte[] GetContentsOfFile(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.GetContentsOfFile(thePath, theTCD, ref error);
        }

        /// <summary>
        /// IsObjectRestoredAtPath is served by the base method named IsObjectRestored.
        /// </summary>
        public bool IsObjectRestoredAtPath(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.IsObjectRestored(ref restored, thePath, theTCD, ref error);
        }

        /// <summary>
        /// The day count and the alreadyRestoredOrRestoring flag pass straight through to the base.
        /// </summary>
        public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.RestoreObject(thePath, theDays, ref alreadyRestoredOrRestoring, theTCD, ref error);
        }

        #endregion
    }
}
