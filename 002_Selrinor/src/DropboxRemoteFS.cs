/*
 * Implements RemoteFS over a Dropbox client that is built lazily from the target's UUID and
 * secret. Each operation that talks to the service first calls SetUp, which creates the client on
 * first use and reuses it afterwards; if the secret can't be read, the operation returns false or
 * null and passes the error back. Existence checks strip a trailing slash before asking the
 * client, and the two restore methods always fail with an error.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public class DropboxRemoteFS : RemoteFS
    {
        /// <summary>
        /// Supplies the UUID and secret used to build the client in SetUp.
        /// </summary>
        private Target target;
        /// <summary>
        /// Null until the first successful SetUp; after that shared by all calls on this instance.
        /// </summary>
        private Dropbox dropbox;

        public DropboxRemoteFS(Target theTarget)
        {
            target = theTarget;
        }

        public string GetErrorDomain()
        {
            return "DropboxRemoteFSErrorDomain";
        }

        public bool Move(string theFromPath, string theToPath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return false;
            }
            return dropbox.Move(theFromPath, theToPath, theTCD, ref error);
        }

        public List<string> GetContentsOfDirectory(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return dropbox.GetContentsOfDirectory(thePath, theTCD, ref error);
        }

        /// <summary>
        /// Convenience overload that discards the size reported by the full check.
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
            // Strips a trailing slash first, so "folder/" is looked up as "folder".
            thePath = Strings.GetStringByDeletingTrailingSlash(thePath);
            // The client also reports whether the path is a directory and when it was modified;
            // those values are dropped here, so callers learn only existence and size.
            bool isDirectory = false;
            DateTime lastModified = new DateTime(0).ToUniversalTime();
            // A false return means the check itself failed; existence comes back through exists,
            // not through the return value.
            if (!dropbox.FileExists(ref exists, thePath, ref isDirectory, ref dataSize, ref lastModified, theTCD, ref error))
            {
                return false;
            }
            return true;
        }

        public byte[] GetContentsOfFile(string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return dropbox.GetContentsOfFile(thePath, theDTD, theTCD, ref error);
        }

        public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return false;
            }
            // Every upload is sent with the fixed content type binary/octet-stream.
            return dropbox.Write(theData, "binary/octet-stream", thePath, theDTD, theTCD, ref error);
        }

        public bool Delete(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return false;
            }
            return dropbox.RemoveItem(thePath, theTCD, ref error);
        }

        public List<S3ObjectMetadata> GetObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return dropbox.GetObjectsAtPath(thePath, theTCD, ref error);
        }

        public List<string> GetPathsOfObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return dropbox.GetPathsOfObjectsAtPath(thePath, theTCD, ref error);
        }

        public UInt64? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            return dropbox.FreeBytesAtPath(thePath, theTCD, ref error);
        }

        /// <summary>
        /// Always fails with error code -1 in this class's domain, leaving restored untouched.
        /// </summary>
        public bool IsObjectRestored(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "DropboxRemoteFS does not support IsObjectRestored");
            return false;
        }

        /// <summary>
        /// Also unsupported: alreadyRestoredOrRestoring is left as passed in and the call returns
        /// false.
        /// </summary>
        public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "DropboxRemoteFS does not support RestoreObject");
            return false;
        }

        /// <summary>
        /// Creates the client once: if dropbox is already set it returns true without reading the
        /// secret again. A null secret returns false with error as GetSecret left it, and because
        /// dropbox stays null the next call retries.
        /// </summary>
        private bool SetUp(ref FError error)
        {
            if (dropbox == null)
            {
                string theSecret = target.GetSecret(ref error);
                if (theSecret == null)
                {
                    return false;
                }

                dropbox = new Dropbox(target.UUID, theSecret);
            }
            return true;
        }
    }
}
