/*
 * Resolves S3 endpoints, creates buckets, and expands one S3 backup target into one target per
 * bucket. Each operation builds an S3Service from an authorization provider for the endpoint it
 * queries. Bucket locations are looked up through an S3Service and mapped to an AWSRegion, whose
 * SSL endpoint gives the bucket's host. Failures return null or false, with the reason left in the
 * caller's FError. One shared instance is exposed, and the class keeps no state besides its
 * logger.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor
{
    public class AWSFactory
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static AWSFactory sharedFactory = new AWSFactory();

        private AWSFactory() { }

        public static AWSFactory SharedFactory
        {
            get
            {
                return sharedFactory;
            }
        }

        /// <summary>
        /// Asks US East 1 (signed with AWS4) where the bucket lives, then maps that location to a
        /// region. A null location returns null with the S3Service error; an unknown location
        /// returns null with an error in domain "AWSFactoryErrorDomain" and code -1.
        /// </summary>
        public Uri GetEndpointForS3BucketName(string theS3BucketName, string accessKey, string secretKey, ref FError error)
        {
            Uri endpoint = AWSRegion.USEast1.GetS3EndpointWithSSL(/* useSSL */ true);
            S3Service s3 = new S3Service(S3AuthorizationProviderFactory.GetProvider(endpoint, accessKey, secretKey, Constants.kSignerTypeAWS4, AWSRegion.USEast1.RegionName), endpoint);
            string location = s3.GetLocationOfS3Bucket(theS3BucketName, null, ref error);
            if (location == null) {
                return null;
            }
            AWSRegion awsRegion = AWSRegion.GetAWSRegionWithLocation(location);
            if (awsRegion == null) {
                error = new FError("AWSFactoryErrorDomain", -1, "no AWS region found for location " + location);
                return null;
            }
            return awsRegion.GetS3EndpointWithSSL(/* useSSL */ true);
        }

        public bool CreateS3Bucket(string s3BucketName, Uri endpoint, string accessKey, string secretKey, int requestSignatureVersion, ref FError error)
        {
            // An endpoint that matches no AWS region, such as a non-AWS S3 host, falls back to US
            // East 1 for the signing region name and location constraint.
            AWSRegion awsRegion = AWSRegion.GetAWSRegionWithS3Endpoint(endpoint);
            if (awsRegion == null) {
                awsRegion = AWSRegion.USEast1;
            }
            S3Service s3 = new S3Service(S3AuthorizationProviderFactory.GetProvider(endpoint, accessKey, secretKey, requestSignatureVersion, awsRegion.RegionName), endpoint);
            bool? exists = s3.S3BucketExists(s3BucketName, null, ref error);
            // A null result from the existence check is handled like "absent", so creation is
            // still attempted. A bucket that already exists returns true without a create call.
            if (exists == null || !exists.Value) {
                string locationConstraint = null;
                if (awsRegion != null) {
                    locationConstraint = awsRegion.DefaultS3LocationConstraint;
                }
                if (!s3.CreateS3Bucket(s3BucketName, locationConstraint, null, ref error)) {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Expands an S3 Target into one target per S3 bucket found at its endpoint.
        /// For example, a target for https://accessKeyHere@localhost:444 may return targets 
        /// for buckets "photos", "videos" and "platinum_seating".
        /// </summary>
        public List<Target> GetExpandedTargetsForS3Target(Target theTarget, ref FError error)
        {
            string secretKey = theTarget.GetSecret(ref error);
            if (secretKey == null) {
                return null;
            }
            Uri sampleEndpoint = theTarget.Endpoint;
            // Any AWS regional endpoint is swapped for US East 1, so one endpoint lists buckets
            // from every region; other hosts are queried as given.
            if (AWSRegion.GetAWSRegionWithS3Endpoint(sampleEndpoint) != null) {
                sampleEndpoint = AWSRegion.USEast1.GetS3EndpointWithSSL(/* useSSL */ true);
            }
            string accessKey = theTarget.Endpoint.UserInfo;
            AWSRegion awsRegion = AWSRegion.USEast1;
            S3Service s3Service = new S3Service(S3AuthorizationProviderFactory.GetProvider(sampleEndpoint, accessKey, secretKey, theTarget.AWSRequestSignatureVersion, awsRegion.RegionName), sampleEndpoint);
            List<string> s3BucketNames = s3Service.GetBucketNames(null, ref error);
            if (s3BucketNames == null) {
                return null;
            }
            log.Debug("s3BucketNames for " + theTarget + ": " + s3BucketNames);

            Uri sampleS3Endpoint = theTarget.Endpoint;
            List<Target> ret = new List<Target>();
            string computerUUID = theTarget.UUID;
            foreach (string s3BucketName in s3BucketNames) {
                Uri endpoint = null;
                if (theTarget.TargetType.Equals(TargetType.AWS)) {
                    string location = s3Service.GetLocationOfS3Bucket(s3BucketName, null, ref error);
                    // One failed location lookup abandons the whole expansion and discards the
                    // targets already built.
                    if (location == null) {
                        return null;
                    }
                    AWSRegion bucketAWSRegion = AWSRegion.GetAWSRegionWithLocation(location);
                    log.Debug("awsRegion for S3BucketName " + s3BucketName + ": " + bucketAWSRegion);
                    Uri bucketEndpoint = bucketAWSRegion.GetS3EndpointWithSSL(/* useSSL */ true);
                    // AWS targets get their region's host over https on the default port, keep the
                    // access key as user info, and put the bucket name in the path.
                    endpoint = new Uri("https://" + sampleS3Endpoint.UserInfo + "@" + bucketEndpoint.Host + "/" + s3BucketName);
                } else {
                    string portSuffix = "";
                    if (!sampleS3Endpoint.IsDefaultPort) {
                        portSuffix = ":" + sampleS3Endpoint.Port.ToString();
                    }
                    endpoint = new Uri(sampleS3Endpoint.Scheme + "://" + sampleS3Endpoint.UserInfo + "@" + sampleS3Endpoint.Host + portSuffix + "/" + s3BucketName);
                }
                log.Debug("endpoint: " + endpoint);
                // Each expanded target keeps the original UUID, schedule and signature version.
                Target target = new Target(computerUUID, endpoint, theTarget.TargetSchedule, theTarget.AWSRequestSignatureVersion);
                ret.Add(target);
            }
            return ret;
        }
    }
}
