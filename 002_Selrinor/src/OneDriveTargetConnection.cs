/*
 * Exposes a OneDrive target through the TargetConnection interface by building a OneDriveRemoteFS
 * from the target and wrapping it in BaseTargetConnection. Every method except GetObjectsBySHA1
 * forwards its arguments, ref outputs and the ref FError to the base and returns the base's result
 * unchanged. GetObjectsBySHA1 lists the computer's objects folder and rebuilds a key for each
 * entry from its trailing path components. The last component's length decides how many are
 * joined: 40 characters means one, 38 means two and 36 means three. Entries of any other length
 * are logged and skipped.
 */
using System;
using System.Collections.Generic;
using System.Web;
using log4net;

namespace Selrinor
{
    /// <summary>
    /// OneDrive target connection impl.
    /// </summary>
    public class OneDriveTargetConnection : TargetConnection
    {
        /// <summary>
        /// Used to warn about entries whose last path component has an unexpected length.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created from the target and passed to the base in the constructor.
        /// </summary>
        private OneDriveRemoteFS oneDriveRemoteFS;

        /// <summary>
        /// The helper that every forwarding method delegates to; it is set only in the constructor.
        /// </summary>
        private BaseTargetConnection baseTargetConnection;

        /// <summary>
        /// The remote FS is created first because BaseTargetConnection takes it as a constructor
        /// argument; both share the same Target.
        /// </summary>
        public OneDriveTargetConnection(Target theTarget)
        {
            oneDriveRemoteFS = new OneDriveRemoteFS(theTarget);
            baseTargetConnection = new BaseTargetConnection(theTarget, oneDriveRemoteFS);
        }

        #region TargetConnection interface impl

        /// <summary>
        /// Forwarders pass error by ref, so any error the base records reaches the caller, and they
        /// return the base's result as is.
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
        /// The nullable result goes back to the caller exactly as the base returns it.
        /// </summary>
        public ulong? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.FreeBytesAtPath(thePath, theTCD, ref error);
        }

        /// <summary>
        /// Returns a map from rebuilt object name to metadata for each recognised entry under the
        /// computer's objects folder, or null if the listing is null.
        /// </summary>
        public Dictionary<string, S3ObjectMetadata> GetObjectsBySHA1(Uri theEndpoint, bool isGlacier, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
        {
            // Example: if Uris.GetPath returns /backup and the computer UUID is U, the prefix is
            // /backup/U/objects/.
            string objectsPath = Uris.GetPath(theEndpoint) + "/" + theComputerUUID + "/objects/";
            List<S3ObjectMetadata> metadataArray = baseTargetConnection.GetObjectsWithPrefix(objectsPath, theTCD, ref error);
            // A null listing is returned as null, with error left as the base set it; an empty
            // listing gives an empty map.
            if (metadataArray == null)
            {
                return null;
            }
            Dictionary<string, S3ObjectMetadata> metadataBySHA1 = new Dictionary<string, S3ObjectMetadata>();

            foreach (S3ObjectMetadata metadata in metadataArray)
            {
                string base64 = Strings.GetLastPathComponent(metadata.Path);

                // Names may be stored whole or split across directory levels, so the key is
                // reassembled from the trailing components, the same way DropboxTargetConnection
                // does it.
                string[] comps = Strings.GetPathComponents(metadata.Path);
                string last = comps[comps.Length - 1];
                if (last.Length == 40)
                {
                    // Whole name: a 40-character last component is used as the key directly. Add
                    // throws ArgumentException here, or in the branches below, if two paths
                    // rebuild to the same key.
                    metadataBySHA1.Add(last, metadata);
                }
                else if (last.Length == 38)
                {
                    // 38 characters: the parent directory name is prefixed. For example,
                    // .../objects/ab/<38 chars> gives ab plus the 38 characters, which is 40 when
                    // the directory name is two characters.
                    string first = comps[comps.Length - 2];
                    string sha1 = first + last;
                    metadataBySHA1.Add(sha1, metadata);
                }
                else if (last.Length == 36)
                {
                    // 36 characters: both parent directory names are prefixed. For example,
                    // .../ab/cd/<36 chars> gives abcd plus the 36 characters; lastLast equals
                    // last.
                    string firstFirst = comps[comps.Length - 3];
                    string firstLast = comps[comps.Length - 2];
                    string lastLast = comps[comps.Length - 1];
                    string sha1 = firstFirst + firstLast + lastLast;
                    metadataBySHA1.Add(sha1, metadata);
                }
                else
                {
                    // Entries of any other length are only logged, so they are missing from the
                    // result without failing the call.
                    log.Warn("unexpected last path component " + last + " of path " + metadata.Path);
                }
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
        /// exists and the bool result are distinct outputs, and the base sets both.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.FileExistsAtPath(ref exists, thePath, theTCD, ref error);
        }

        /// <summary>
        /// This overload also lets the base report dataSize by ref.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, ref ulong dataSize, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.FileExistsAtPath(ref exists, thePath, ref dataSize, theTCD, ref error);
        }

        /// <summary>
        /// Data, path and both delegates go straight to the base, and nothing is buffered or
        /// retried here.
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
        /// The interface method IsObjectRestoredAtPath is served by the base's IsObjectRestored,
        /// which sets restored.
        /// </summary>
        public bool IsObjectRestoredAtPath(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.IsObjectRestored(ref restored, thePath, theTCD, ref error);
        }

        /// <summary>
        /// theDays and alreadyRestoredOrRestoring are passed through, and the ref flag returns as
        /// the base set it.
        /// </summary>
        public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.RestoreObject(thePath, theDays, ref alreadyRestoredOrRestoring, theTCD, ref error);
        }
        #endregion
    }
}
