/*
 * Implements RemoteFS on Google Cloud Storage by mapping paths to object keys and prefixes. A
 * GoogleCloudStorage client is created lazily in SetUp from the URL-decoded user info of the
 * target's endpoint and the target's secret, then reused; operations that need it return false or
 * null when that fails. Directory listing uses prefix-and-delimiter queries, free space is
 * reported as unlimited, and the restore methods always fail.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Web;

namespace Selrinor
{
    public class GCSRemoteFS : RemoteFS
    {
        private Target target;
        /// <summary>
        /// Null until SetUp succeeds, then reused for every later call.
        /// </summary>
        private GoogleCloudStorage gcs;

        public GCSRemoteFS(Target theTarget)
        {
            target = theTarget;
        }

        public string GetErrorDomain()
        {
            return "GCSRemoteFSErrorDomain";
        }

        public List<string> GetContentsOfDirectory(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            // Listing asks for common prefixes under thePath with "/" as delimiter, so thePath
            // must end in "/": for "backups" the query prefix becomes "backups/" and a key
            // "backups/a/x" comes back as the prefix "backups/a/", one entry per immediate
            // subfolder.
            if (!thePath.EndsWith("/"))
            {
                thePath += "/";
            }
            return gcs.GetCommonPrefixesForPathPrefixAndDelimiter(thePath, "/", theTCD, ref error);
        }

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
            // The return value only signals whether the lookup succeeded; existence and size come
            // back through the ref arguments.
            if (!gcs.ContainsObjectAtPath(ref exists, thePath, ref dataSize, theTCD, ref error))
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
            return gcs.GetData(thePath, theDTD, theTCD, ref error);
        }

        public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return false;
            }
            return gcs.PutData(theData, thePath, theDTD, theTCD, ref error);
        }

        public bool Delete(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return false;
            }
            return gcs.DeletePath(thePath, theTCD, ref error);
        }

        public List<S3ObjectMetadata> GetObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            // Passes no delimiter, unlike directory listing, so keys below nested prefixes are not
            // collapsed into common prefixes.
            return gcs.GetObjectsWithPrefixAndDelimiter(thePath, null, theTCD, ref error);
        }

        public List<string> GetPathsOfObjectsAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            if (!SetUp(ref error))
            {
                return null;
            }
            // Same undelimited prefix query as GetObjectsAtPath, returning strings.
            return gcs.GetPathsWithPrefixAndDelimiter(thePath, null, theTCD, ref error);
        }

        /// <summary>
        /// Reports UInt64.MaxValue without calling SetUp or the service, so it cannot fail and
        /// error is never set.
        /// </summary>
        public UInt64? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            return UInt64.MaxValue;
        }


        /// <summary>
        /// Always returns false with code -1 in this class's error domain.
        /// </summary>
        public bool IsObjectRestored(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "GCSRemoteFS does not support IsObjectRestored");
            return false;
        }

        public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
        {
            error = new FError(GetErrorDomain(), -1, "GCSRemoteFS does not support RestoreObject");
            return false;
        }
        
        /// <summary>
        /// Builds the client only while gcs is null. Endpoint.UserInfo is percent-escaped in a Uri,
        /// so it is URL-decoded first: "a%40b" becomes "a@b". If GetSecret returns null, false is
        /// returned with error as GetSecret left it and the next call tries again.
        /// </summary>
        private bool SetUp(ref FError error)
        {
            if (gcs == null)
            {
                string theSecret = target.GetSecret(ref error);
                if (theSecret == null)
                {
                    return false;
                }

                gcs = new GoogleCloudStorage(HttpUtility.UrlDecode(target.Endpoint.UserInfo), theSecret);
            }
            return true;
        }
    }
}
