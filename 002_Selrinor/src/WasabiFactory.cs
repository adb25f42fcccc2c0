using log4net;
using System;
using System.Reflection;

namespace Selrinor
{
	/// <summary>
	/// Process-wide singleton, reached through SharedFactory.
	/// </summary>
	public class WasabiFactory
	{
		static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		static WasabiFactory sharedFactory = new WasabiFactory();

		public static WasabiFactory SharedFactory {
			get {
				return sharedFactory;
			}
		}

		private WasabiFactory()
		{
		}

		/// <summary>
		/// Asks the us-east-1 endpoint, signing AWS4 for that region, where the bucket lives, then
		/// returns that region's endpoint. A failed lookup or a location of no known region returns
		/// null, with error set.
		/// </summary>
		public Uri GetEndpointForS3BucketName(string theS3BucketName, string accessKey, string secretKey, ref FError error) {
			// Get the bucket's location using the default wasabi endpoint
		    Uri host = WasabiRegion.USEast1.GetS3Endpoint();
			S3Service s3 = new S3Service(S3AuthorizationProviderFactory.GetProvider(host, accessKey, secretKey, Constants.kSignerTypeAWS4, WasabiRegion.USEast1.RegionName), host);
		    string location = s3.GetLocationOfS3Bucket(theS3BucketName, null, ref error);

			if (location == null) {
				return null;
			}

			// Now we have the bucket's location use that endpoint.
			WasabiRegion region = WasabiRegion.GetWasabiRegionWithLocation(location);
			if (region == null) {
				error = new FError("WasabiFactoryErrorDomain", -1, "no Wasabi region found for location " + location);
				return null;
			}
			return region.GetS3Endpoint();
		}
	}
}
