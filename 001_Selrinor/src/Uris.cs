using System;
using System.Web;

namespace Selrinor {
	public static class Uris {
		public static string GetPath(this Uri uri) {
			// For file URIs with a host, the host is kept as a //host prefix.
			if (uri.Scheme.Equals("file") && uri.Host != null && !uri.Host.Equals("")) {
				return "//" + uri.Host + HttpUtility.UrlDecode(uri.AbsolutePath);
			}
			return HttpUtility.UrlDecode(uri.AbsolutePath);
		}
	}
}
