using System;
using System.Collections.Generic;
using System.Reflection;
using System.Web;
using log4net;

namespace Selrinor
{
    public class B2Factory
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static B2Factory sharedFactory = new B2Factory();

        private B2Factory() { }

        public static B2Factory SharedFactory
        {
            get
            {
                return sharedFactory;
            }
        }

        public string GetErrorDomain()
        {
            return "B2FactoryErrorDomain";
        }

        public List<Target> GetExpandedTargetsForB2Target(Target theTarget, ref FError error)
        {
            string secret = theTarget.GetSecret(ref error);
            if (secret == null) {
                return null;
            }
            string accessKey = theTarget.Endpoint.UserInfo;
            B2 b2 = new B2(accessKey, secret);
            // A failure to get the secret or the bucket list returns null with error set; an
            // account with no buckets gives an empty list.
            List<B2Bucket> b2Buckets = b2.GetBuckets(/* httpRequestMonitor */ null, ref error);
            if (b2Buckets == null) {
                return null;
            }
            List<Target> ret = new List<Target>();
            string computerUUID = theTarget.UUID;
            foreach (B2Bucket b2Bucket in b2Buckets) {
                // Bucket names are URL-encoded into the path, so a space in a name becomes a plus
                // sign.
                Uri endpoint = new Uri("b2://" + accessKey + "@api.backblazeb2.com/" + HttpUtility.UrlEncode(b2Bucket.BucketName));
                Target target = new Target(computerUUID, endpoint, theTarget.TargetSchedule, theTarget.AWSRequestSignatureVersion);
                ret.Add(target);
            }
            return ret;
        }
    }
}
