/*
 * Static pCloud error domain and client id strings, exposed as read-only properties.
 */
using System;

namespace Selrinor
{
	public class PCloudConstants
	{
		public static String ErrorDomain {
			get { return "PCloudErrorDomain"; }
		}
		public static String ClientId {
			get { return "YOUR_PCLOUD_CLIENT_ID"; }
		}
		public PCloudConstants()
		{
		}
	}
}
