/*
 * Holds a fixed catalogue of AWS regions. Each region carries its S3 hostname, its
 * location-constraint strings, its display names and per-GB price figures for S3 and Glacier.
 * Instances are created only as the static fields below, through the private constructor, and are
 * exposed by the static properties. AllRegions gathers them in a fixed order, and the static
 * lookups walk that list and return the first region whose name, S3 host, location constraint or
 * availability-zone prefix matches, or null. The endpoint methods turn a region into service URIs:
 * S3 from its stored hostname, and other services from the region name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor {
	public class AWSRegion {
		/// <summary>
		/// Logger named after this type. The URI, endpoint and location lookups write a debug
		/// message here when they find no region.
		/// </summary>
		private static readonly ILog log=LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		/// <summary>
		/// Arguments are positional in constructor order. For us-east-1 they are: name, constraints
		/// (empty), S3 host, display name, short name, then 0.023 standard storage, 0.0125 IA
		/// storage, 0.005 upload, 0.09 transfer out, 0.004 Glacier storage, 0.05 Glacier upload,
		/// 0.09 Glacier transfer out, true for Glacier support, and 0.0025, 0.010 and 0.03 for
		/// bulk, standard and expedited retrieval.
		/// </summary>
		private static AWSRegion usEast1=new AWSRegion("us-east-1", new string[] { }, "s3.amazonaws.com", "US East (Northern Virginia)", "Virginia", 0.023, 0.0125, 0.005, 0.09, 0.004, 0.05, 0.09, true, 0.0025, 0.010, 0.03);
		private static AWSRegion usEast2=new AWSRegion("us-east-2", new string[] {"us-east-2"}, "s3-us-east-2.amazonaws.com", "US East (Ohio)", "Ohio", 0.023, 0.0125, 0.005, 0.09, 0.004, 0.05, 0.09, true, 0.0025, 0.010, 0.03);
		private static AWSRegion usWest1=new AWSRegion("us-west-1", new string[] {"us-west-1"}, "s3-us-west-1.amazonaws.com", "US West (Northern California)", "California", 0.026, 0.019, 0.0055, 0.09, 0.005, 0.055, 0.09, true, 0.00275, 0.011, 0.033);
		private static AWSRegion usWest2=new AWSRegion("us-west-2", new string[] {"us-west-2"}, "s3-us-west-2.amazonaws.com", "US West (Oregon)", "Oregon", 0.023, 0.0125, 0.005, 0.09, 0.004, 0.05, 0.09, true, 0.0025, 0.010, 0.03);
		private static AWSRegion caCentral1=new AWSRegion("ca-central-1", new string[] {"ca-central-1"}, "s3-ca-central-1.amazonaws.com", "Canada (Central)", "Canada", 0.025, 0.0138, 0.005, 0.09, 0.0045, 0.05, 0.09, true, 0.00275, 0.011, 0.033);
		/// <summary>
		/// "EU" comes first, so DefaultS3LocationConstraint returns "EU" here.
		/// GetAWSRegionWithLocation maps both "EU" and "eu-west-1" back to this region.
		/// </summary>
		private static AWSRegion euWest1=new AWSRegion("eu-west-1", new string[] {"EU", "eu-west-1"}, "s3-eu-west-1.amazonaws.com", "EU (Ireland)", "Ireland", 0.023, 0.0125, 0.005, 0.09, 0.004, 0.055, 0.09, true, 0.0025, 0.010, 0.03);
		private static AWSRegion euWest2=new AWSRegion("eu-west-2", new string[] {"eu-west-2"}, "s3-eu-west-2.amazonaws.com", "EU (London)", "London", 0.024, 0.0131, 0.005, 0.09, 0.0045, 0.055, 0.09, true, 0.0026, 0.0105, 0.0315);
		private static AWSRegion euWest3=new AWSRegion("eu-west-3", new string[] {"eu-west-3"}, "s3-eu-west-3.amazonaws.com", "EU (Paris)", "Paris", 0.024, 0.0131, 0.005, 0.09, 0.0045, 0.055, 0.09, true, 0.0026, 0.0105, 0.0315);
		/// <summary>
		/// Some hostnames use the "s3.region" form and others "s3-region". Both are used verbatim
		/// by GetS3EndpointWithSSL, and the host lookups match only the exact form written here.
		/// </summary>
		private static AWSRegion euNorth1=new AWSRegion("eu-north-1", new string[] {"eu-north-1"}, "s3.eu-north-1.amazonaws.com", "EU (Stockholm)", "Stockholm", 0.023, 0.0125, 0.005, 0.09, 0.004, 0.055, 0.09, true, 0.0026, 0.0105, 0.0315);
		private static AWSRegion euSouth1=new AWSRegion("eu-south-1", new string[] {"eu-south-1"}, "s3.eu-south-1.amazonaws.com", "EU (Milan)", "Milan", 0.024, 0.0131, 0.005, 0.09, 0.0045, 0.06, 0.09, true, 0.003, 0.012, 0.036);
		private static AWSRegion euCentral1=new AWSRegion("eu-central-1", new string[] {"eu-central-1"}, "s3.eu-central-1.amazonaws.com", "EU (Frankfurt)", "Frankfurt", 0.0245, 0.0135, 0.0054, 0.09, 0.0045, 0.06, 0.09, true, 0.003, 0.012, 0.036);
		private static AWSRegion apSoutheast1=new AWSRegion("ap-southeast-1", new string[] {"ap-southeast-1"}, "s3-ap-southeast-1.amazonaws.com", "Asia Pacific (Singapore)", "Singapore", 0.025, 0.02, 0.005, 0.12, 0.005, 0.06, 0.12, true, 0.003, 0.012, 0.036);
		private static AWSRegion apSoutheast2=new AWSRegion("ap-southeast-2", new string[] {"ap-southeast-2"}, "s3-ap-southeast-2.amazonaws.com", "Asia Pacific (Sydney)", "Sydney", 0.025, 0.019, 0.0055, 0.14, 0.005, 0.06, 0.14, true, 0.003, 0.012, 0.036);
		private static AWSRegion apNortheast1=new AWSRegion("ap-northeast-1", new string[] {"ap-northeast-1"}, "s3-ap-northeast-1.amazonaws.com", "Asia Pacific (Tokyo)", "Tokyo", 0.025, 0.019, 0.005, 0.14, 0.005, 0.06, 0.14, true, 0.00275, 0.0011, 0.0033);
		private static AWSRegion apNortheast2=new AWSRegion("ap-northeast-2", new string[] {"ap-northeast-2"}, "s3-ap-northeast-2.amazonaws.com", "Asia Pacific (Seoul)", "Seoul", 0.025, 0.018, 0.0045, 0.126, 0.005, 0.06, 0.126, true, 0.00275, 0.0011, 0.0033);
		private static AWSRegion apNortheast3=new AWSRegion("ap-northeast-3", new string[] {"ap-northeast-3"}, "s3-ap-northeast-3.amazonaws.com", "Asia Pacific (Osaka-Local)", "Osaka-Local", 0.025, 0.019, 0.0047, 0.114, 0.005, 0.06, 0.114, true, 0.00275, 0.0011, 0.0033);
		private static AWSRegion apSouth1=new AWSRegion("ap-south-1", new string[] {"ap-south-1"}, "s3-ap-south-1.amazonaws.com", "Asia Pacific (Mumbai)", "Mumbai", 0.025, 0.019, 0.0045, 0.126, 0.005, 0.06, 0.126, true, 0.003, 0.012, 0.036);
		private static AWSRegion saEast1=new AWSRegion("sa-east-1", new string[] {"sa-east-1"}, "s3-sa-east-1.amazonaws.com", "South America (Sao Paulo)", "Sao Paulo", 0.0405, 0.026, 0.007, 0.25, 0.0085, 0.07, 0.15, true, 0.0040, 0.014, 0.042);
		private static AWSRegion afSouth1=new AWSRegion("af-south-1", new string[] {"af-south-1"}, "s3.af-south-1.amazonaws.com", "Africa (Cape Town)", "Cape Town", 0.0274, 0.0149, 0.007, 0.154, 0.0045, 0.06, 0.154, true, 0.003, 0.012, 0.036);
		private static AWSRegion meSouth1=new AWSRegion("me-south-1", new string[] {"me-south-1"}, "s3.me-south-1.amazonaws.com", "Middle East (Bahrain)", "Bahrain", 0.025, 0.0138, 0.005, 0.117, 0.0045, 0.0605, 0.117, true, 0.00275, 0.011, 0.033);

		// Note: Origin location constraint should be first in list when there are constraints.
		// Some regions (ie US East) are listed with no location constraints.

		private string regionName;
		/// <summary>
		/// GetAWSRegionWithLocation matches these case-insensitively. Callers of
		/// S3LocationConstraints receive this same array, so writing to it would change the data
		/// that every user of the region and that lookup sees.
		/// </summary>
		private string[] locationConstraints;
		private string s3Hostname;
		private string displayName;
		private string shortDisplayName;
		private double s3StorageDollarsPerGBMonthStandard;
		private double s3StorageDollarsPerGBMonthIA;
		private double s3UploadDollarsPerGB;
		private double s3DataTransferOutDollarsPerGB;
		private double glacierStorageDollarsPerGBMonth;
		private double glacierUploadDollarsPerGB;
		private double glacierDataTransferOutDollarsPerGB;
		/// <summary>
		/// Stored as passed; every region in this catalogue is built with true.
		/// </summary>
		private bool supportsGlacier;
		private double glacierBulkRetrievalDollarsPerGB;
		private double glacierStandardRetrievalDollarsPerGB;
		private double glacierExpeditedRetrievalDollarsPerGB;

		public static AWSRegion USEast1 {
			get { return usEast1; }
		}
		public static AWSRegion USEast2 {
			get { return usEast2; }
		}
		public static AWSRegion USWest1 {
			get { return usWest1; }
		}
		public static AWSRegion USWest2 {
			get { return usWest2; }
		}
		public static AWSRegion CACentral1 {
			get { return caCentral1; }
		}
		public static AWSRegion EUWest1 {
			get { return euWest1; }
		}
		public static AWSRegion EUWest2 {
			get { return euWest2; }
		}
		public static AWSRegion EUWest3 {
			get { return euWest3; }
		}
		public static AWSRegion EUNorth1 {
			get { return euNorth1; }
		}
		public static AWSRegion EUSouth1 {
			get { return euSouth1; }
		}
		public static AWSRegion EUCentral1 {
			get { return euCentral1; }
		}
		public static AWSRegion APSoutheast1 {
			get { return apSoutheast1; }
		}
		public static AWSRegion APSoutheast2 {
			get { return apSoutheast2; }
		}
		public static AWSRegion APNortheast1 {
			get { return apNortheast1; }
		}
		public static AWSRegion APNortheast2 {
			get { return apNortheast2; }
		}
		public static AWSRegion APNortheast3 {
			get { return apNortheast3; }
		}
		public static AWSRegion APSouth1 {
			get { return apSouth1; }
		}
		public static AWSRegion SAEast1 {
			get { return saEast1; }
		}
		public static AWSRegion AFSouth1 {
			get { return afSouth1; }
		}
		public static AWSRegion MESouth1 {
			get { return meSouth1; }
		}

		/// <summary>
		/// Builds a new list on each call, so a caller may reorder or edit it without touching the
		/// catalogue. The order matters because every lookup returns its first match. A new region
		/// must be added both as a static field and to this array, or no lookup will find it.
		/// </summary>
		public static List<AWSRegion> AllRegions {
			get { return new List<AWSRegion>(new AWSRegion[] { USEast1, USEast2, USWest1, USWest2, caCentral1, EUWest1, EUWest2, EUWest3, EUNorth1, EUSouth1, EUCentral1, APSoutheast1, APSoutheast2, APNortheast1, APNortheast2, APNortheast3, APSouth1, SAEast1, AFSouth1, MESouth1 }); }
		}

		/// <summary>
		/// Exact, case-sensitive match on the region name: "us-west-2" finds USWest2, but
		/// "US-WEST-2" returns null. A null argument compares unequal with every name and also
		/// returns null.
		/// </summary>
		public static AWSRegion GetAWSRegionWithName(string theAWSRegionName) {
			foreach(AWSRegion r in AllRegions) {
				if(r.RegionName.Equals(theAWSRegionName)) {
					return r;
				}
			}
			return null;
		}

		public static AWSRegion GetAWSRegionWithS3URI(Uri theUri) {
			if(!theUri.Scheme.Equals("https") && !theUri.Scheme.Equals("http")) {
				log.Debug("unknown AWS region endpoint scheme : "+ theUri);
				return null;
			}
			foreach(AWSRegion r in AllRegions) {
				Uri endpoint=r.GetS3EndpointWithSSL(true);
				if(theUri.Host.Equals(endpoint.Host)) {
					return r;
				}
			}
			log.Debug("AWSRegion not found for S3 URL: "+ theUri);
			return null;
		}

		/// <summary>
		/// Same host match as GetAWSRegionWithS3URI, but a rejected scheme returns null without a
		/// log entry. A null Uri throws on the Scheme access.
		/// </summary>
		public static AWSRegion GetAWSRegionWithS3Endpoint(Uri theEndpoint) {
			if(!theEndpoint.Scheme.Equals("https") && !theEndpoint.Scheme.Equals("http")) {
				return null;
			}
			foreach(AWSRegion r in AllRegions) {
				Uri endpoint=r.GetS3EndpointWithSSL(true);
				if(theEndpoint.Host.Equals(endpoint.Host)) {
					return r;
				}
			}
			log.Debug("AWSRegion not found for S3 endpoint: "+ theEndpoint);
			return null;
		}

		/// <summary>
		/// The argument must not be null, because Length is read first. The comparison ignores
		/// case, so "eu" or "EU" returns EUWest1.
		/// </summary>
		public static AWSRegion GetAWSRegionWithLocation(string theLocation) {
			// An empty location means us-east-1. That region has no constraint strings, so this
			// branch is the only way GetAWSRegionWithLocation returns it.
			if(theLocation.Length == 0) {
				return USEast1;
			}

			foreach(AWSRegion r in AllRegions) {
				foreach(string location in r.S3LocationConstraints) {
					if(location.Equals(theLocation, StringComparison.InvariantCultureIgnoreCase)) {
						return r;
					}
				}
			}
			log.Debug("no AWS region found for location "+ theLocation);
			return null;
		}

		/// <summary>
		/// Prefix match on the region name: "us-east-1a" begins with "us-east-1" and returns
		/// USEast1. Because the first hit in AllRegions order wins, a new region name that is a
		/// prefix of another must be placed after it.
		/// </summary>
		public static AWSRegion awsRegionWithAvailabilityZone(string theAvailabilityZone) {
			foreach(AWSRegion r in AllRegions) {
				if(theAvailabilityZone.StartsWith(r.RegionName)) {
					return r;
				}
			}
			return null;
		}

		/// <summary>
		/// Private, so the static fields are the only instances and their references can be
		/// compared directly.
		/// </summary>
		private AWSRegion(string theRegionName, string[] theLocationConstraints, string theS3Hostname, string theDisplayName, string theShortDisplayName, double theS3StorageDollarsPerGBMonthStandard, double theS3StorageDollarsPerGBMonthIA, double theS3UploadDollarsPerGB, double theS3DataTransferOutDollarsPerGB, double theGlacierStorageDollarsPerGBMonth, double theGlacierUploadDollarsPerGB, double theGlacierDataTransferOutDollarsPerGB, bool theSupportsGlacier, double theGlacierBulkRetrievalDollarsPerGB, double theGlacierStandardRetrievalDollarsPerGB, double theGlacierExpeditedRetrievalDollarsPerGB) {
			this.regionName=theRegionName;
			this.locationConstraints=theLocationConstraints;
			this.s3Hostname=theS3Hostname;
			this.displayName=theDisplayName;
			this.shortDisplayName=theShortDisplayName;
			this.s3StorageDollarsPerGBMonthStandard=theS3StorageDollarsPerGBMonthStandard;
			this.s3StorageDollarsPerGBMonthIA=theS3StorageDollarsPerGBMonthIA;
			this.s3UploadDollarsPerGB=theS3UploadDollarsPerGB;
			this.s3DataTransferOutDollarsPerGB=theS3DataTransferOutDollarsPerGB;
			this.glacierStorageDollarsPerGBMonth=theGlacierStorageDollarsPerGBMonth;
			this.glacierUploadDollarsPerGB=theGlacierUploadDollarsPerGB;
			this.glacierDataTransferOutDollarsPerGB=theGlacierDataTransferOutDollarsPerGB;
			this.supportsGlacier=theSupportsGlacier;
			this.glacierBulkRetrievalDollarsPerGB=theGlacierBulkRetrievalDollarsPerGB;
			this.glacierStandardRetrievalDollarsPerGB=theGlacierStandardRetrievalDollarsPerGB;
			this.glacierExpeditedRetrievalDollarsPerGB=theGlacierExpeditedRetrievalDollarsPerGB;
		}

		public string RegionName {
			get{ return this.regionName; }
		}
		public string[] S3LocationConstraints {
			get{ return this.locationConstraints; }
		}
		/// <summary>
		/// Returns the first constraint string, or null when the region has none, as for us-east-1.
		/// </summary>
		public string DefaultS3LocationConstraint {
			get {
				if(this.locationConstraints.Length == 0) {
					return null;
				}
				return this.locationConstraints[0];
			}
		}
		public string DisplayName {
			get{ return this.displayName; }
		}
		public string ShortDisplayName {
			get{ return this.shortDisplayName; }
		}
		public double S3StorageDollarsPerGBMonthStandard {
			get{ return this.s3StorageDollarsPerGBMonthStandard; }
		}
		public double S3StorageDollarsPerGBMonthIA {
			get{ return this.s3StorageDollarsPerGBMonthIA; }
		}
		public double S3UploadDollarsPerGB {
			get{ return this.s3UploadDollarsPerGB; }
		}
		public double S3DataTransferOutDollarsPerGB {
			get{ return this.s3DataTransferOutDollarsPerGB; }
		}
		public double GlacierStorageDollarsPerGBMonth {
			get{ return this.glacierStorageDollarsPerGBMonth; }
		}
		public double GlacierUploadDollarsPerGB {
			get{ return this.glacierUploadDollarsPerGB; }
		}
		public double GlacierDataTransferOutDollarsPerGB {
			get{ return this.glacierDataTransferOutDollarsPerGB; }
		}
		public bool SupportsGlacier {
			get{ return this.supportsGlacier; }
		}
		public double GlacierBulkRetrievalDollarsPerGB {
			get{ return this.glacierBulkRetrievalDollarsPerGB; }
		}
		public double GlacierStandardRetrievalDollarsPerGB {
			get{ return this.glacierStandardRetrievalDollarsPerGB; }
		}
		public double GlacierExpeditedRetrievalDollarsPerGB {
			get{ return this.glacierExpeditedRetrievalDollarsPerGB; }
		}

		public Uri GetRDSEndpointWithSSL(bool useSSL) {
			return this.GetEndpoint("rds", useSSL);
		}
		public Uri GetEC2EndpointWithSSL(bool useSSL) {
			return this.GetEndpoint("ec2", useSSL);
		}
		/// <summary>
		/// Uses the stored hostname rather than GetEndpoint, because S3 hosts do not follow the
		/// "service.region.amazonaws.com" pattern. A new Uri is built on each call.
		/// </summary>
		public Uri GetS3EndpointWithSSL(bool useSSL) {
			return new Uri("http"+ (useSSL?"s":"") +"://"+ this.s3Hostname);
		}
		public Uri GetSNSEndpointWithSSL(bool useSSL) {
			return GetEndpoint("sns", useSSL);
		}
		public Uri GetSQSEndpointWithSSL(bool useSSL) {
			return GetEndpoint("sqs", useSSL);
		}
		public Uri GetGlacierEndpointWithSSL(bool useSSL) {
			return GetEndpoint("glacier", useSSL);
		}
		private Uri GetEndpoint(string theServiceName, bool useSSL) {
			return new Uri("http"+ (useSSL?"s":"") +"://"+ theServiceName +"."+ this.regionName +".amazonaws.com");
		}
		/// <summary>
		/// The display name, for example "EU (Ireland)", is what string concatenation and
		/// formatting show for a region.
		/// </summary>
		public override string ToString() {
			return this.displayName;
		}
	}
}
