/*
 * Maps RemoteFS operations onto an S3Service for one Target, treating '/'-separated keys as a
 * folder tree. A private setUp builds the service on first use from the target's secret and
 * endpoint, then keeps it for later calls. Every operation except FreeBytesAtPath calls setUp
 * first and returns its failure value if setUp fails. Directory listings use a prefix plus '/'
 * delimiter query. Delete lists every key under a prefix and removes the keys one by one.
 */
using System;
using System.Collections.Generic;

namespace Selrinor
{
    public class S3RemoteFS : RemoteFS
    {
        public S3RemoteFS(Target theTarget)
        {
            this.target = theTarget;
        }

        #region RemoteFS
        public List<string> GetContentsOfDirectory(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!setUp(ref error))
            {
                return null;
            }
            // Adds a trailing slash so the prefix only matches entries inside the folder. For
            // example, 'photos' becomes 'photos/', which excludes a sibling key such as
            // 'photos2/x'. The '/' delimiter then folds deeper keys into one common prefix per
            // subfolder.
            if (!thePath.EndsWith("/"))
            {
                thePath = thePath + "/";
            }
            return this.s3.GetCommonPrefixesWithPrefixAndDelimiter(thePath, "/", theTCD, ref error);
        }

        /// <summary>
        /// Passes a throwaway size to the fuller overload for callers that only need existence.
        /// </summary>
        public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            UInt64 dummy = 0;
            return this.FileExistsAtPath(ref exists, thePath, ref dummy, theTCD, ref error);
        }
        public bool FileExistsAtPath(ref bool exists, string thePath, ref ulong dataSize, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!setUp(ref error))
            {
                return false;
            }
            // Existence and size come from the service in one call, through the same ref
            // variables.
            return this.s3.ContainsObject(ref exists, thePath, ref dataSize, theTCD, ref error);
        }

        public byte[] GetContentsOfFile(string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!setUp(ref error))
            {
                return null;
            }
            return this.s3.GetDataAtPath(thePath, theDTD, theTCD, ref error);
        }

        public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!setUp(ref error))
            {
                return false;
            }
            return this.s3.WriteData(theData, thePath, theDTD, theTCD, ref error);
        }

        public bool Delete(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!setUp(ref error))
            {
                return false;
            }
            // With a null delimiter the listing matches by prefix alone, at any depth. For
            // example, 'a/b' matches 'a/b', 'a/b/c' and 'a/bc', and all of them are deleted.
            List<string> paths = this.s3.GetPathsWithPrefixAndDelimiter(thePath, null, theTCD, ref error);
            if (paths == null)
            {
                return false;
            }
            // Deletes in listing order and stops at the first failure, so objects later in the
            // list remain. An empty listing returns true with nothing deleted.
            foreach (string path in paths)
            {
                if (!this.s3.Delete(path, theTCD, ref error))
                {
                    return false;
                }
            }

            return true;
        }

        public List<S3ObjectMetadata> GetObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!setUp(ref error))
            {
                return null;
            }
            // Returns object metadata, not bare paths, for every key with thePath as prefix.
            return this.s3.GetObjectsWithPrefix(thePath, theTCD, ref error);
        }

        public List<string> GetPathsOfObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!setUp(ref error))
            {
                return null;
            }
            return this.s3.GetPathsWithPrefixAndDelimiter(thePath, null, theTCD, ref error);
        }

        /// <summary>
        /// Returns UInt64.MaxValue without running setUp or contacting the service, so callers see
        /// no space limit and error is left as it was.
        /// </summary>
        public UInt64? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return UInt64.MaxValue;
        }

        public bool IsObjectRestored(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!setUp(ref error))
            {
                return false;
            }
            return this.s3.IsObjectRestored(ref restored, thePath, theTCD, ref error);
        }

        public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!setUp(ref error))
            {
                return false;
            }
            return this.s3.RestoreObject(thePath, theDays, ref alreadyRestoredOrRestoring, theTCD, ref error);
        }
        #endregion

        /// <summary>
        /// Connects only while s3 is null; on failure the field stays null and the next call tries
        /// again. The authorization provider gets the endpoint user info and the secret. The
        /// service URI keeps only the endpoint's scheme, host and port, so any path or user info is
        /// left out of it. Uri.Port gives the scheme's default port when none is written, for
        /// example 443 for https.
        /// </summary>
        private bool setUp(ref FError error)
        {
            if (this.s3 == null)
            {
                string password = this.target.GetSecret(ref error);
                if (password == null)
                {
                    return false;
                }
                S3AuthorizationProvider provider = S3AuthorizationProviderFactory.GetProvider(this.target.Endpoint, this.target.Endpoint.UserInfo, password);
                String endpoint = this.target.Endpoint.Scheme + "://" + this.target.Endpoint.Host + ":" + this.target.Endpoint.Port;
                Uri endpointUri = new Uri(endpoint);
                this.s3 = new S3Service(provider, endpointUri);
            }
            return true;
        }

        private Target target;
        /// <summary>
        /// Null until the first successful setUp; after that it is shared by every call on this
        /// instance.
        /// </summary>
        private S3Service s3;
    }
}
