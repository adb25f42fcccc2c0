/*
 * Keeps a fixed table of AWS regions. Each region holds its S3 location constraints, S3 hostname,
 * display names, a Glacier flag and six per-GB-month storage prices, and is built once as a static
 * instance through a private constructor. AllRegions lists the regions in a set order. Every
 * lookup walks that list and returns the first region whose name, hostname, location constraint or
 * availability-zone prefix matches, or null when none does. Storage prices are picked by a
 * storage-class string, and service endpoints are built from the region name, except S3, which
 * uses the stored hostname.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;

namespace Selrinor;

public class AWSRegion {
    /// <summary>
    /// Static log4net logger named after the declaring type and shared by every instance. It
    /// records an Error for unknown storage classes and a Debug entry when a hostname or location
    /// lookup finds no region.
    /// </summary>
    private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// These fields are set once by the private constructor and are only read afterwards, through
    /// the properties below.
    /// </summary>
    private string regionName;
    private string[] locationConstraints;
    private string s3Hostname;
    private string displayName;
    private string shortDisplayName;
    private bool supportsGlacier;
    /// <summary>
    /// Prices are dollars per GB per month, one per storage class, and DollarsPerGBForStorageClass
    /// picks among them; for USEast1 the standard price is 0.023.
    /// </summary>
    private double standardStorageDollarsPerGBMonth;
    private double standardIAStorageDollarsPerGBMonth;
    private double onezoneIAStorageDollarsPerGBMonth;
    private double glacierStorageDollarsPerGBMonth;
    private double glacierIRStorageDollarsPerGBMonth;
    private double deepArchiveStorageDollarsPerGBMonth;

    /// <summary>
    /// Each region is built once, when the type initializes, and the same instance comes back on
    /// every access, so regions can be compared by reference. Arguments run: region name, location
    /// constraints, S3 hostname, display name, short name, Glacier flag, then prices for STANDARD,
    /// STANDARD_IA, ONEZONE_IA, GLACIER, GLACIER_IR and DEEP_ARCHIVE. USEast1 alone has an empty
    /// constraint array, so it is reached through an empty location and has no default constraint.
    /// </summary>
    public static AWSRegion USEast1 {get;} = new AWSRegion("us-east-1", [], "s3.amazonaws.com", "US East (Northern Virginia)", "Virginia", true, 0.023, 0.0125, 0.01, 0.0036, 0.0040, 0.00099);
    public static AWSRegion USEast2 {get;} = new AWSRegion("us-east-2", ["us-east-2"], "s3-us-east-2.amazonaws.com", "US East (Ohio)", "Ohio", true, 0.023, 0.0125, 0.010, 0.0036, 0.0040, 0.00099);
    public static AWSRegion USWest1 {get;} = new AWSRegion("us-west-1", ["us-west-1"], "s3-us-west-1.amazonaws.com", "US West (Northern California)", "California", true, 0.026, 0.019, 0.0152, 0.0045, 0.005, 0.002);
    public static AWSRegion USWest2 {get;} = new AWSRegion("us-west-2", ["us-west-2"], "s3-us-west-2.amazonaws.com", "US West (Oregon)", "Oregon", true, 0.023, 0.0125, 0.010, 0.0036, 0.0040, 0.00099);
    public static AWSRegion CACentral1 {get;} = new AWSRegion("ca-central-1", ["ca-central-1"], "s3-ca-central-1.amazonaws.com", "Canada (Central)", "Canada Central", true, 0.025, 0.0138, 0.01104, 0.0045, 0.005, 0.0018);
    public static AWSRegion CAWest1 {get;} = new AWSRegion("ca-west-1", ["ca-west-1"], "s3-ca-west-1.amazonaws.com", "Canada West (Calgary)", "Canada West", true, 0.025, 0.0138, 0.01104, 0.0045, 0.005, 0.0018);
    /// <summary>
    /// EUWest1 carries a second constraint, so the location EU, in any letter case, also resolves
    /// to this region.
    /// </summary>
    public static AWSRegion EUWest1 {get;} = new AWSRegion("eu-west-1", ["eu-west-1", "EU"], "s3-eu-west-1.amazonaws.com", "EU (Ireland)", "Ireland", true, 0.023, 0.0125, 0.010, 0.0036, 0.0040, 0.00099);
    public static AWSRegion EUWest2 {get;} = new AWSRegion("eu-west-2", ["eu-west-2"], "s3-eu-west-2.amazonaws.com", "EU (London)", "London", true, 0.024, 0.0131, 0.01048, 0.00405, 0.005, 0.0018);
    public static AWSRegion EUWest3 {get;} = new AWSRegion("eu-west-3", ["eu-west-3"], "s3-eu-west-3.amazonaws.com", "EU (Paris)", "Paris", true, 0.0240, 0.0131, 0.01048, 0.00405, 0.005, 0.0018);
    public static AWSRegion EUNorth1 {get;} = new AWSRegion("eu-north-1", ["eu-north-1"], "s3-eu-north-1.amazonaws.com", "US East (Northern Virginia)", "Virginia", true, 0.023, 0.0125, 0.010, 0.0036, 0.0040, 0.00099);
    public static AWSRegion EUCentral1 {get;} = new AWSRegion("eu-central-1", ["eu-central-1"], "s3-eu-central-1.amazonaws.com", "EU (Frankfurt)", "Frankfurt", true, 0.0245, 0.0135, 0.0108, 0.00405, 0.005, 0.0018);
    public static AWSRegion EUCentral2 {get;} = new AWSRegion("eu-central-2", ["eu-central-2"], "s3-eu-central-2.amazonaws.com", "EU (Zurich)", "Zurich", true, 0.02695, 0.01485, 0.01188, 0.004455, 0.0055, 0.00198);
    public static AWSRegion EUSouth1 {get;} = new AWSRegion("eu-south-1", ["eu-south-1"], "s3-eu-south-1.amazonaws.com", "EU (Milan)", "Milan", true, 0.0240, 0.0131, 0.0105, 0.00405, 0.005, 0.0018);
    public static AWSRegion EUSouth2 {get;} = new AWSRegion("eu-south-2", ["eu-south-2"], "s3-eu-south-2.amazonaws.com", "EU (Spain)", "Spain", true, 0.023, 0.0125, 0.010, 0.00405, 0.005, 0.0018);
    public static AWSRegion APEast1 {get;} = new AWSRegion("ap-east-1", ["ap-east-1"], "s3-ap-east-1.amazonaws.com", "Asia Pacific (Hong Kong)", "Hong Kong", true, 0.0250, 0.0180, 0.0144, 0.0045, 0.005, 0.002);
    public static AWSRegion APSoutheast1 {get;} = new AWSRegion("ap-southeast-1", ["ap-southeast-1"], "s3-ap-southeast-1.amazonaws.com", "Asia Pacific (Singapore)", "Singapore", true, 0.0250, 0.020, 0.0160, 0.0045, 0.005, 0.002);
    public static AWSRegion APSoutheast2 {get;} = new AWSRegion("ap-southeast-2", ["ap-southeast-2"], "s3-ap-southeast-2.amazonaws.com", "Asia Pacific (Sydney)", "Sydney", true, 0.025, 0.019, 0.0152, 0.0045, 0.005, 0.002);
    public static AWSRegion APSoutheast3 {get;} = new AWSRegion("ap-southeast-3", ["ap-southeast-3"], "s3-ap-southeast-3.amazonaws.com", "Asia Pacific (Jakarta)", "Jakarta", true, 0.0250, 0.0138, 0.0110, 0.0045, 0.005, 0.002);
    public static AWSRegion APSoutheast4 {get;} = new AWSRegion("ap-southeast-4", ["ap-southeast-4"], "s3-ap-southeast-4.amazonaws.com", "Asia Pacific (Melbourne)", "Melbourne", true, 0.0250, 0.0138, 0.0110, 0.0045, 0.005, 0.002);
    public static AWSRegion APNortheast1 {get;} = new AWSRegion("ap-northeast-1", ["ap-northeast-1"], "s3-ap-northeast-1.amazonaws.com", "Asia Pacific (Tokyo)", "Tokyo", true, 0.0250, 0.019, 0.0152, 0.0045, 0.005, 0.002);
    public static AWSRegion APNortheast2 {get;} = new AWSRegion("ap-northeast-2", ["ap-northeast-2"], "s3-ap-northeast-2.amazonaws.com", "Asia Pacific (Seoul)", "Seoul", true, 0.0250, 0.018, 0.0144, 0.0045, 0.005, 0.002);
    public static AWSRegion APNortheast3 {get;} = new AWSRegion("ap-northeast-3", ["ap-northeast-3"], "s3-ap-northeast-3.amazonaws.com", "Asia Pacific (Osaka-Local)", "Osaka-Local", true, 0.0250, 0.019, 0.0152, 0.0045, 0.005, 0.002);
    public static AWSRegion APSouth1 {get;} = new AWSRegion("ap-south-1", ["ap-south-1"], "s3-ap-south-1.amazonaws.com", "Asia Pacific (Mumbai)", "Mumbai", true, 0.0250, 0.019, 0.0152, 0.0045, 0.005, 0.002);
    public static AWSRegion APSouth2 {get;} = new AWSRegion("ap-south-2", ["ap-south-2"], "s3-ap-south-2.amazonaws.com", "Asia Pacific (Hyderabad)", "Hyderabad", true, 0.0250, 0.0138, 0.011, 0.0045, 0.005, 0.002);
    public static AWSRegion SAEast1 {get;} = new AWSRegion("sa-east-1", ["sa-east-1"], "s3-sa-east-1.amazonaws.com", "South America (Sao Paulo)", "Sao Paulo", true, 0.0405, 0.0260, 0.0208, 0.00765, 0.0083, 0.0032);
    /// <summary>
    /// From here on the S3 hostnames use the dotted s3.&lt;region&gt; form rather than the
    /// s3-&lt;region&gt; form above; GetAWSRegionWithHostname accepts both, so each region's own
    /// hostname maps back to it.
    /// </summary>
    public static AWSRegion AFSouth1 {get;} = new AWSRegion("af-south-1", ["af-south-1"], "s3.af-south-1.amazonaws.com", "Africa (Cape Town)", "Cape Town", true, 0.0274, 0.0149, 0.0119, 0.00405, 0.005, 0.0018);
    public static AWSRegion MECentral1 {get;} = new AWSRegion("me-central-1", ["me-central-1"], "s3.me-central-1.amazonaws.com", "Middle East (UAE)", "UAE", true, 0.0250, 0.0138, 0.01104, 0.00405, 0.005, 0.0018);
    public static AWSRegion MESouth1 {get;} = new AWSRegion("me-south-1", ["me-south-1"], "s3.me-south-1.amazonaws.com", "Middle East (Bahrain)", "Bahrain", true, 0.0250, 0.0138, 0.01104, 0.00405, 0.005, 0.0018);
    public static AWSRegion ILCentral1 {get;} = new AWSRegion("il-central-1", ["il-central-1"], "s3.il-central-1.amazonaws.com", "Israel (Tel Aviv)", "Tel Aviv", true, 0.0250, 0.0138, 0.01104, 0.00405, 0.005, 0.0018);

    /// <summary>
    /// Builds a new list on every read, so a caller may change the returned list without affecting
    /// later calls. This order, which differs from the declaration order above, is the order in
    /// which every lookup below tests regions, and the first match wins.
    /// </summary>
    public static List<AWSRegion> AllRegions {
        get => new List<AWSRegion>() {
            USEast1, USEast2, USWest1, USWest2,
            CACentral1, CAWest1,
            EUWest1, EUWest2, EUWest3,
            EUCentral1, EUCentral2,
            EUNorth1,
            EUSouth1, EUSouth2,
            APEast1,
            APSoutheast1, APSoutheast2, APSoutheast3, APSoutheast4,
            APNortheast1, APNortheast2, APNortheast3,
            APSouth1, APSouth2,
            SAEast1, AFSouth1,
            MECentral1, MESouth1, ILCentral1};
    }
    
    /// <summary>
    /// Maps a storage class, compared exactly and case-sensitively, to this region's price.
    /// GLACIER_VAULT shares the GLACIER price, so on USWest1 both give 0.0045. A null or
    /// unrecognized class, such as lower-case standard, logs an error and returns double.MaxValue
    /// instead of a plausible price.
    /// </summary>
    public double DollarsPerGBForStorageClass(string theStorageClass) {
        if (theStorageClass != null) {
            if (theStorageClass.Equals("STANDARD")) {
                return StandardStorageDollarsPerGBMonth;
            } else if (theStorageClass.Equals("STANDARD_IA")) {
                return StandardIAStorageDollarsPerGBMonth;
            } else if (theStorageClass.Equals("ONEZONE_IA")) {
                return OnezoneIAStorageDollarsPerGBMonth;
            } else if (theStorageClass.Equals("GLACIER")) {
                return GlacierStorageDollarsPerGBMonth;
            } else if (theStorageClass.Equals("GLACIER_IR")) {
                return GlacierIRStorageDollarsPerGBMonth;
            } else if (theStorageClass.Equals("DEEP_ARCHIVE")) {
                return DeepArchiveStorageDollarsPerGBMonth;
            } else if (theStorageClass.Equals("GLACIER_VAULT")) {
                return GlacierStorageDollarsPerGBMonth;
            }
        }
        log.Error("invalid storage class: " + theStorageClass);
        return double.MaxValue;
    }
    /// <summary>
    /// Linear scan with an exact, case-sensitive match on the region name; a null or unknown name
    /// matches nothing and yields null.
    /// </summary>
    public static AWSRegion GetAWSRegionWithName(string theAWSRegionName) {
        foreach (AWSRegion r in AllRegions) {
            if (r.RegionName.Equals(theAWSRegionName)) {
                return r;
            }
        }
        return null;
    }
    /// <summary>
    /// Only https endpoints are accepted, so an http Uri returns null even when its host is a known
    /// S3 hostname. The host alone, without port or path, is then matched.
    /// </summary>
    public static AWSRegion GetAWSRegionWithS3Endpoint(Uri theEndpoint) {
        if (!theEndpoint.Scheme.Equals("https")) {
            return null;
        }
        return GetAWSRegionWithHostname(theEndpoint.Host);
    }
    
    public static AWSRegion GetAWSRegionWithHostname(string theHostname) {
        if (theHostname == null) {
            return null;
        }
        // The global hostname is tested first because it names no region, so it fits none of the
        // per-region forms checked below.
        if (theHostname.Equals("s3.amazonaws.com")) {
            return USEast1;
        }
        // Each region is tried under three exact, case-sensitive forms; for eu-west-1 these are
        // s3.eu-west-1.amazonaws.com, s3-eu-west-1.amazonaws.com and
        // s3.dualstack.eu-west-1.amazonaws.com.
        foreach (AWSRegion r in AllRegions) {
            string possStandardHostname = "s3." + r.RegionName + ".amazonaws.com";
            string possOldHostname = "s3-" + r.regionName + ".amazonaws.com";
            if (theHostname.Equals(possStandardHostname) || theHostname.Equals(possOldHostname) || theHostname.Equals(r.DualStackS3Hostname)) {
                return r;
            }
        }
        // An unknown host is logged at Debug level only, and the caller receives null.
        log.Debug("AWSRegion not found for S3 endpoint: " + theHostname);
        return null;
    }
    
    public static AWSRegion GetAWSRegionWithLocation(string theLocation) {
        if (theLocation.Length == 0) {
            // An empty LocationConstraint is interpreted as USEast1.
            return USEast1;
        }
        // Unlike the name and hostname lookups, constraints are compared case-insensitively under
        // the invariant culture, so eu and EU both return EUWest1.
        foreach (AWSRegion r in AllRegions) {
            foreach (string constraint in r.S3LocationConstraints) {
                if (constraint.Equals(theLocation, StringComparison.InvariantCultureIgnoreCase)) {
                    return r;
                }
            }
        }
        log.Debug("no AWS region found for location " + theLocation);
        return null;
    }

    /// <summary>
    /// Returns the first region whose name is a prefix of the zone, so us-east-1a gives USEast1 and
    /// eu-west-2b gives EUWest2, while an unmatched zone returns null. No region name in the table
    /// is a prefix of another, so list order does not change the result.
    /// </summary>
    public static AWSRegion awsRegionWithAvailabilityZone(string theAvailabilityZone) {
        // Assume that the availability zone is formatted like <awsRegionName><character>
        foreach (AWSRegion r in AllRegions) {
            if (theAvailabilityZone.StartsWith(r.RegionName)) {
                return r;
            }
        }
        return null;
    }

    /// <summary>
    /// The constructor is private, so the static properties above are the only instances. The
    /// constraint array is stored as passed, not copied.
    /// </summary>
    private AWSRegion(string theRegionName, string[] theLocationConstraints,
        string theS3Hostname,
        string theDisplayName, string theShortDisplayName,
        bool theSupportsGlacier,
        double theStandardStorageDollarsPerGBMonth, double theStandardIAStorageDollarsPerGBMonth, double theOnezoneIAStorageDollarsPerGBMonth, double theGlacierStorageDollarsPerGBMonth, double theGlacierIRStorageDollarsPerGBMonth, double theDeepArchiveStorageDollarsPerGBMonth) {
        this.regionName = theRegionName;
        this.locationConstraints = theLocationConstraints;
        this.s3Hostname = theS3Hostname;
        this.displayName = theDisplayName;
        this.shortDisplayName = theShortDisplayName;
        this.supportsGlacier = theSupportsGlacier;
        this.standardStorageDollarsPerGBMonth = theStandardStorageDollarsPerGBMonth;
        this.standardIAStorageDollarsPerGBMonth = theStandardIAStorageDollarsPerGBMonth;
        this.onezoneIAStorageDollarsPerGBMonth = theOnezoneIAStorageDollarsPerGBMonth;
        this.glacierStorageDollarsPerGBMonth = theGlacierStorageDollarsPerGBMonth;
        this.glacierIRStorageDollarsPerGBMonth = theGlacierIRStorageDollarsPerGBMonth;
        this.deepArchiveStorageDollarsPerGBMonth = theDeepArchiveStorageDollarsPerGBMonth;
    }
    
    public string RegionName => this.regionName;
    
    /// <summary>
    /// Returns the stored array itself, so a caller writing to its elements changes what the
    /// location lookup and DefaultS3LocationConstraint see afterwards.
    /// </summary>
    public string[] S3LocationConstraints => this.locationConstraints;
    
    public string S3Hostname => this.s3Hostname;
    
    /// <summary>
    /// Built from the region name rather than the stored hostname; for us-west-2 it gives
    /// s3.dualstack.us-west-2.amazonaws.com.
    /// </summary>
    public string DualStackS3Hostname => "s3.dualstack." + this.RegionName + ".amazonaws.com";
    
    /// <summary>
    /// Null for USEast1, whose constraint array is empty; otherwise the first entry, so EUWest1
    /// gives eu-west-1 rather than EU.
    /// </summary>
    public string DefaultS3LocationConstraint {
        get {
            if (this.locationConstraints.Length == 0) {
                return null;
            }
            return this.locationConstraints[0];
        }
    }
    
    public string DisplayName => this.displayName;
    
    public string ShortDisplayName => this.shortDisplayName;
    
    /// <summary>
    /// Every region in the table is built with true, so this returns true for each of them.
    /// </summary>
    public bool SupportsGlacier => this.supportsGlacier;
    
    public double StandardStorageDollarsPerGBMonth => this.standardStorageDollarsPerGBMonth;
    
    public double StandardIAStorageDollarsPerGBMonth => this.standardIAStorageDollarsPerGBMonth;
    
    public double OnezoneIAStorageDollarsPerGBMonth => this.onezoneIAStorageDollarsPerGBMonth;

    public double GlacierStorageDollarsPerGBMonth => this.glacierStorageDollarsPerGBMonth;

    public double GlacierIRStorageDollarsPerGBMonth => this.glacierIRStorageDollarsPerGBMonth;
    
    public double DeepArchiveStorageDollarsPerGBMonth => this.deepArchiveStorageDollarsPerGBMonth;

    public Uri GetRDSEndpointWithSSL(bool useSSL) => this.GetEndpoint("rds", useSSL);
    
    public Uri GetEC2EndpointWithSSL(bool useSSL) => this.GetEndpoint("ec2", useSSL);

    /// <summary>
    /// Unlike the other services, S3 uses the stored hostname. USEast1 therefore gets host
    /// s3.amazonaws.com and USWest1 gets s3-us-west-1.amazonaws.com, keeping the dashed form.
    /// </summary>
    public Uri GetS3EndpointWithSSL(bool useSSL) => new Uri(useSSL ? "https://" + s3Hostname : "http://" + s3Hostname);
    
    public Uri GetSNSEndpointWithSSL(bool useSSL) => this.GetEndpoint("sns", useSSL);
    
    public Uri GetSQSEndpointWithSSL(bool useSSL) => this.GetEndpoint("sqs", useSSL);
    
    public Uri GetGlacierEndpointWithSSL(bool useSSL) => this.GetEndpoint("glacier", useSSL);

    /// <summary>
    /// Joins scheme, service and region name into one pattern: GetEC2EndpointWithSSL on EUWest1
    /// yields host ec2.eu-west-1.amazonaws.com, with scheme https when useSSL is true and http when
    /// false.
    /// </summary>
    private Uri GetEndpoint(string theServiceName, bool useSSL) {
        return new Uri((useSSL ? "https" : "http") + "://" + theServiceName + "." + regionName + ".amazonaws.com");
    }
    /// <summary>
    /// String conversion of a region shows its long display name, not its region code.
    /// </summary>
    public override string ToString() => this.displayName;
}
