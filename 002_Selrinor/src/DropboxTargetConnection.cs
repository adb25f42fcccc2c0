/*
 * Exposes a Dropbox-backed target through the TargetConnection interface by building a
 * DropboxRemoteFS from the target and wrapping it in a shared BaseTargetConnection. Almost every
 * method passes its arguments, including the ref outputs and the ref FError, straight to that base
 * and returns its result unchanged, so success flags, nulls and errors all come from there.
 * GetObjectsBySHA1 is the one method with its own logic. It lists everything under the computer's
 * objects folder and rebuilds a name key from the last one, two or three path components, chosen
 * by the length of the last component (40, 38 or 36 characters).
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
    /// Adapter with no state of its own beyond the logger and the two objects created in the
    /// constructor.
    /// </summary>
    public class DropboxTargetConnection : TargetConnection
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Remote file system built from the target; the constructor hands this same instance to
        /// baseTargetConnection.
        /// </summary>
        private DropboxRemoteFS dropboxRemoteFS;
        /// <summary>
        /// Every forwarding method below delegates to this helper, which is assigned only in the
        /// constructor.
        /// </summary>
        private BaseTargetConnection baseTargetConnection;

        /// <summary>
        /// The remote FS has to exist before the base is built, because the base constructor takes
        /// it; both receive the same Target.
        /// </summary>
        public DropboxTargetConnection(Target theTarget)
        {
            dropboxRemoteFS = new DropboxRemoteFS(theTarget);
            baseTargetConnection = new BaseTargetConnection(theTarget, dropboxRemoteFS);
        }

        #region TargetConnection interface impl

        /// <summary>
        /// Like the other forwarders, this passes error by ref so any error the base records
        /// reaches the caller, and it returns the base's result unchanged.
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

        public ulong? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.FreeBytesAtPath(thePath, theTCD, ref error);
        }

        /// <summary>
        /// Returns a map from rebuilt object name to metadata for every recognised entry under the
        /// computer's objects folder, or null when the listing itself comes back null.
        /// </summary>
        public Dictionary<string, S3ObjectMetadata> GetObjectsBySHA1(Uri theEndpoint, bool isGlacier, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
        {
            // Example: if Uris.GetPath returns /backup and the computer UUID is U, the prefix is
            // /backup/U/objects/.
            string objectsPath = Uris.GetPath(theEndpoint) + "/" + theComputerUUID + "/objects/";
            List<S3ObjectMetadata> metadataArray = baseTargetConnection.GetObjectsWithPrefix(objectsPath, theTCD, ref error);
            // A null list ends the call with null, leaving in error whatever the base wrote; an
            // empty list instead yields an empty dictionary.
            if (metadataArray == null)
            {
                return null;
            }
            Dictionary<string, S3ObjectMetadata> metadataBySHA1 = new Dictionary<string, S3ObjectMetadata>();
            foreach (S3ObjectMetadata metadata in metadataArray)
            {
                // Object names may be stored whole or split across directory levels, so the key is
                // reassembled from the trailing components according to the last one's length.
                string[] comps = Strings.GetPathComponents(metadata.Path);
                string last = comps[comps.Length - 1];
                if (last.Length == 40)
                {
                    // In all three cases Add throws ArgumentException if two paths produce the
                    // same key, and that ends the whole call.
                    metadataBySHA1.Add(last, metadata);
                }
                else if (last.Length == 38)
                {
                    // 38 characters: the parent directory name is prefixed. For example,
                    // .../objects/ab/<38 chars> gives ab followed by the 38 characters, which is
                    // 40 in all when the directory name has two characters.
                    string first = comps[comps.Length - 2];
                    string sha1 = first + last;
                    metadataBySHA1.Add(sha1, metadata);
                }
                else if (last.Length == 36)
                {
                    // 36 characters: both parent directory names are prefixed. For example,
                    // .../ab/cd/<36 chars> gives abcd plus the 36 characters; lastLast is the same
                    // string as last.
                    string firstFirst = comps[comps.Length - 3];
                    string firstLast = comps[comps.Length - 2];
                    string lastLast = comps[comps.Length - 1];
                    string sha1 = firstFirst + firstLast + lastLast;
                    metadataBySHA1.Add(sha1, metadata);
                }
                else
                {
                    // Any other length is logged and left out of the result rather than failing
                    // the call.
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
        /// The bool result and exists are separate outputs, and the base sets both.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.FileExistsAtPath(ref exists, thePath, theTCD, ref error);
        }

        /// <summary>
        /// Same as the overload above, but dataSize is also passed by ref so the base can fill it
        /// in.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, ref ulong dataSize, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.FileExistsAtPath(ref exists, thePath, ref dataSize, theTCD, ref error);
        }

        public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.Write(theData, thePath, theDTD, theTCD, ref error);
        }

        public byte[] GetContentsOfFile(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.GetContentsOfFile(thePath, theTCD, ref error);
        }

        /// <summary>
        /// The interface name IsObjectRestoredAtPath maps onto the base's IsObjectRestored;
        /// restored is filled in there.
        /// </summary>
        public bool IsObjectRestoredAtPath(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.IsObjectRestored(ref restored, thePath, theTCD, ref error);
        }

        /// <summary>
        /// theDays and alreadyRestoredOrRestoring pass straight through, and the ref flag comes
        /// back exactly as the base set it.
        /// </summary>
        public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
        {
            return baseTargetConnection.RestoreObject(thePath, theDays, ref alreadyRestoredOrRestoring, theTCD, ref error);
        }

        #endregion
    }
}
