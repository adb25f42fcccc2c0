/*
 * Hands out B2Config account authorizations per key id, reusing idle ones and authorizing anew
 * when none is idle. AcquireB2Config pops the most recently released config for the key under the
 * lock. When that list is empty it calls AuthorizeAccount outside the lock and retries transient
 * errors with growing sleeps. ReleaseB2Config pushes a config back onto its key's list. The single
 * shared instance holds this pool for every caller in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
/// <summary>
/// Pool of account authorizations per key id. A caller acquires one for a request and releases it
/// afterwards for the next caller; one that got a 401 (expired token) is not released, so it is
/// dropped and a later acquire authorizes anew.
/// </summary>
public class B2ConfigFactory
{
	private static readonly log4net.ILog log = log4net.LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);
	private const string AUTHORIZE_ACCOUNT_URL = "https://api.backblazeb2.com/b2api/v1/b2_authorize_account";
	private const double INITIAL_RETRY_SLEEP_MILLIS = 500d;
	private const double RETRY_SLEEP_GROWTH_FACTOR = 1.5;
	private const double MAX_RETRY_SLEEP = 5000d;

	private static B2ConfigFactory sharedB2ConfigFactory = new B2ConfigFactory ();

	private Dictionary<string, List<B2Config>> idleConfigsByKeyId = new Dictionary<string, List<B2Config>> ();

	private B2ConfigFactory ()
	{
	}

	public static B2ConfigFactory SharedB2ConfigFactory {
		get {
			return sharedB2ConfigFactory;
		}
	}

	public B2Config AcquireB2Config (string theKeyId, string theKey, TargetConnectionDelegate theTCD, ref FError error)
	{
		// The lock covers only the pop, so a slow authorization does not hold up other callers;
		// two callers that find the list empty each authorize separately.
		lock (this) {
			List<B2Config> idle;
			if (idleConfigsByKeyId.TryGetValue (theKeyId, out idle) && idle.Count > 0) {
				// Taken from the end, so the config released last is reused first.
				B2Config b2c = idle [idle.Count - 1];
				idle.RemoveAt (idle.Count - 1);
				return b2c;
			}
		}
		double retrySleepTimeMillis = INITIAL_RETRY_SLEEP_MILLIS;
		int tryCount = 1;
		for (;;) {
			B2Config b2c = AuthorizeAccount (theKeyId, theKey, ref error);
			if (b2c != null) {
				return b2c;
			}
			if (!error.IsTransientError ()) {
				return null;
			}
			// Same threshold as B2.Execute: failures of tries 1 to 4 retry without asking the
			// delegate.
			if (tryCount >= B2.MinimumRetries) {
				if (theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError (ref error)) {
					return null;
				}
			}
			double millisToSleepThisTime = retrySleepTimeMillis;
			// A b2RetryAfter hint in seconds replaces this sleep. Unlike in B2.Execute, the
			// backoff still grows on that try.
			if (error.UserInfo.ContainsKey ("b2RetryAfter")) {
				millisToSleepThisTime = error.UserInfo.GetInt ("b2RetryAfter") * 1000d;
			}
			retrySleepTimeMillis = Math.Min (retrySleepTimeMillis * RETRY_SLEEP_GROWTH_FACTOR, MAX_RETRY_SLEEP);
			Thread.Sleep ((int)millisToSleepThisTime);
			tryCount++;
		}
	}

	public void ReleaseB2Config (B2Config theB2Config, string theKeyId)
	{
		lock (this) {
			if (!idleConfigsByKeyId.ContainsKey (theKeyId)) {
				idleConfigsByKeyId [theKeyId] = new List<B2Config> ();
			}
			// The list has no size limit; a released config stays until some caller acquires it.
			idleConfigsByKeyId [theKeyId].Add (theB2Config);
		}
	}

	private B2Config AuthorizeAccount (string theKeyId, string theKey, ref FError error)
	{
		log.Debug ("b2 authorize-account");
		HTTPConnection conn = new HTTPConnection (new Uri (AUTHORIZE_ACCOUNT_URL), "GET");
		conn.SetRequestHeader ("User-Agent", B2.GetArqUserAgent ());
		// The Basic credentials are "keyId:key" as UTF-8 bytes, base64-encoded.
		conn.SetRequestHeader ("Authorization", "Basic " + Convert.ToBase64String (Encoding.UTF8.GetBytes (theKeyId + ":" + theKey)));
		using (MemoryStream responseBodyStream = new MemoryStream ()) {
			if (!conn.ExecuteRequest (null, 0, 0, responseBodyStream, null, ref error)) {
				return null;
			}
			if (conn.ResponseCode != 200) {
				error = new B2ErrorResult (conn, responseBodyStream).Error;
				return null;
			}
			try {
				B2Config b2c = new B2Config (JToken.Parse (Encoding.UTF8.GetString (responseBodyStream.ToArray ())));
				// A reply missing the token, the API URL or the download URL counts as failure -1
				// even with status 200.
				if (b2c.AuthorizationToken == null || b2c.ApiUrlString == null || b2c.DownloadUrlString == null) {
					error = new FError (B2.GetErrorDomain (), -1, "incomplete b2_authorize_account response");
					return null;
				}
				return b2c;
			} catch (Exception e) {
				error = new FError (B2.GetErrorDomain (), -1, "error parsing b2_authorize_account response: " + e.Message);
				return null;
			}
		}
	}
}
}
