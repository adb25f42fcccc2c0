/*
 * Describes the fixed set of Wasabi storage regions and finds one by S3 location constraint,
 * region name or endpoint host. The four instances are created once as static fields and returned
 * by the properties, so lookups hand back the same objects. AllRegions builds a new list on every
 * call, in the order us-east-1, us-east-2, us-west-1, eu-central-1, which is also the search
 * order.
 */
using System;
using System.Collections.Generic;
using Selrinor;

namespace Selrinor {
    public class WasabiRegion {
        public static WasabiRegion USEast1 { get { return usEast1; } }
        public static WasabiRegion USEast2 { get { return usEast2; } }
        public static WasabiRegion USWest1 { get { return usWest1; } }
        public static WasabiRegion EUCentral1 { get { return euCentral1; } }

        public static List<WasabiRegion> AllRegions {
            get {
                return new List<WasabiRegion>(new WasabiRegion[] { USEast1, USEast2, USWest1, EUCentral1 });
            }
        }

        /// <summary>
        /// An empty location means us-east-1; otherwise the match is case-insensitive, so
        /// "EU-CENTRAL-1" finds eu-central-1, and no match gives null.
        /// </summary>
        public static WasabiRegion GetWasabiRegionWithLocation(string theLocation) {
            if (theLocation.Length == 0) {
                return USEast1;
            }

            foreach (WasabiRegion region in AllRegions) {
                if (region.s3LocationConstraint == null && theLocation == null) {
                    return region;
                }

                if (region.s3LocationConstraint != null
                    && theLocation != null
                    && region.s3LocationConstraint.ToLower().Equals(theLocation.ToLower())) {
                    return region;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches the region name exactly, case included.
        /// </summary>
        public static WasabiRegion GetWasabiRegionWithName(string theRegionName) {
            foreach (WasabiRegion region in AllRegions) {
                if (region.regionName.Equals(theRegionName)) {
                    return region;
                }
            }
            return null;
        }

        /// <summary>
        /// Any scheme other than http or https gives null; otherwise only the host is compared, so
        /// a URI with host s3.us-west-1.wasabisys.com finds us-west-1 whatever its port or path.
        /// </summary>
        public static WasabiRegion GetWasabiRegionWithS3Endpoint(Uri theEndpoint) {
            if (!theEndpoint.Scheme.Equals("https")
                && !theEndpoint.Scheme.Equals("http")) {
                return null;
            }
            foreach (WasabiRegion region in AllRegions) {
                Uri endpoint = region.GetS3Endpoint();
                if (theEndpoint.Host.Equals(endpoint.Host)) {
                    return region;
                }
            }

            return null;
        }


        private WasabiRegion(string theRegionName, string theS3LocationConstraint, string theS3Hostname, string theDisplayName) {
            this.regionName = theRegionName;
            this.s3LocationConstraint = theS3LocationConstraint;
            this.s3Hostname = theS3Hostname;
            this.displayName = theDisplayName;
        }

        public string RegionName {
            get {
                return this.regionName;
            }
        }

        /// <summary>
        /// Always uses https, even for a region found through an http endpoint.
        /// </summary>
        public Uri GetS3Endpoint() {
            return new Uri("https://" + this.s3Hostname);
        }

        public override string ToString() {
            return this.displayName;
        }


        private string regionName;
        private string s3LocationConstraint;
        private string s3Hostname;
        private string displayName;

        /// <summary>
        /// us-east-1 has no location constraint; GetWasabiRegionWithLocation reaches it through an
        /// empty location.
        /// </summary>
        private static WasabiRegion usEast1 = new WasabiRegion("us-east-1", null, "s3.wasabisys.com", "us-east-1");
        private static WasabiRegion usEast2 = new WasabiRegion("us-east-2", "us-east-2", "s3.us-east-2.wasabisys.com", "us-east-2");
        private static WasabiRegion usWest1 = new WasabiRegion("us-west-1", "us-west-1", "s3.us-west-1.wasabisys.com", "us-west-1");
        private static WasabiRegion euCentral1 = new WasabiRegion("eu-central-1", "eu-central-1", "s3.eu-central-1.wasabisys.com", "eu-central-1");
    }
}
