/*
 * Expands one Google Cloud Storage target into one Target per bucket. The steps are: get the
 * target's secret, take the project ID from the first segment of the endpoint path, list the
 * buckets through GoogleCloudStorage, then build a bucket-specific endpoint for each bucket. All
 * work goes through the single shared instance, and any failure returns null with the ref FError
 * set.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text.RegularExpressions;
using Alphaleonis.Win32.Filesystem;
using log4net;

namespace Selrinor {
    public class GCSFactory {
        static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        private static GCSFactory sharedFactory = new GCSFactory();

        // http://msdn.microsoft.com/en-us/library/e60fad3k.aspx
        // http://blogs.msdn.com/b/rickv/archive/2011/03/10/implementing-the-singleton-pattern-in-c.aspx
        static GCSFactory() {}
        
        private GCSFactory() {}

        public static GCSFactory SharedFactory { get { return sharedFactory; } }
        
        public string GetErrorDomain() {
            return "GCSFactoryErrorDomain";            
        }
        
        public List<Target> GetExpandedTargetsForGCSTarget(Target theTarget, ref FError error) {
            // Pull the secret key out of the endpoint.
            string secretKey = theTarget.GetSecret(ref error);
            // A null secret means GetSecret failed, so the error it set is returned to the caller
            // as is.
            if (secretKey == null) {
                return null;
            }
            
            // Pull the project ID out of the endpoint
            string path = Uris.GetPath(theTarget.Endpoint);
            // The path must begin with "/project/". For example "/my-proj/x" gives "my-proj",
            // while "/my-proj" with no second slash does not match and is reported as invalid.
            Match match = Regex.Match(path, "^/([^/]+)/");
            if (!match.Success) {
                error = new FError(GetErrorDomain(),
                    -1,
                    "invalid GCS path " + path);
                return null;
            }
            string projectId = match.Groups[1].Value;

            // UserInfo is passed on in the escaped form the Uri holds.
            GoogleCloudStorage gcs = new GoogleCloudStorage(theTarget.Endpoint.UserInfo, projectId, secretKey);
            List<GCSBucket> buckets = gcs.GetBuckets(null, ref error);
            if (buckets == null) {
                return null;
            }
            
            List<Target> expandedTargets = new List<Target>();
            
            string targetUUID = theTarget.UUID;
            foreach (GCSBucket bucket in buckets) {
                string bucketName = bucket.Name;

                string escapedBucketName = Uri.EscapeDataString(bucket.Name);
                
                Uri endpoint = new Uri("googlecloudstorage://" + Uri.EscapeDataString(Uri.UnescapeDataString(theTarget.Endpoint.UserInfo)) + "@www.googleapis.com/" + Uri.EscapeDataString(projectId) + "/" + Uri.EscapeDataString(bucketName));
                
                // Each expanded target keeps the original UUID, schedule and signature version;
                // only the endpoint differs.
                Target expandedTarget = new Target(targetUUID, endpoint, theTarget.TargetSchedule, theTarget.AWSRequestSignatureVersion);
                expandedTargets.Add(expandedTarget);
            }

            return expandedTargets;
        }
    }
}
