using Newtonsoft.Json.Linq;

namespace Selrinor
{
/// <summary>
/// The account authorization returned by b2_authorize_account: the token and the URLs that every
/// later call for this key uses. A key restricted to one bucket names it in "allowed".
/// </summary>
public class B2Config
{
	private JToken json;

	public B2Config (JToken theJSON)
	{
		json = theJSON;
	}

	public string AccountId {
		get {
			return json.Value<string> ("accountId");
		}
	}

	public string AuthorizationToken {
		get {
			return json.Value<string> ("authorizationToken");
		}
	}

	public string ApiUrlString {
		get {
			return json.Value<string> ("apiUrl");
		}
	}

	public string DownloadUrlString {
		get {
			return json.Value<string> ("downloadUrl");
		}
	}

	public string AllowedBucketId {
		get {
			JToken allowed = json ["allowed"];
			return allowed == null ? null : allowed.Value<string> ("bucketId");
		}
	}
}
}
