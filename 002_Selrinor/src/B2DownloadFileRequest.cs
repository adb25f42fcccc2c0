/*
 * Downloads a whole file, or one byte range of it, from its path into a memory buffer the caller
 * supplies, retrying with growing sleeps. DownloadFile takes a B2Config from the shared factory
 * for each attempt, calls DownloadFileOnce, and returns the config unless the attempt failed with
 * 401, so the next attempt gets a fresh one. Transient errors and 401s are retried. After
 * B2.MinimumRetries attempts, the target connection delegate decides whether to go on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
public class B2DownloadFileRequest
{
	private static readonly log4net.ILog log = log4net.LogManager.GetLogger (MethodBase.GetCurrentMethod ().DeclaringType);

	private const double INITIAL_RETRY_SLEEP_MILLIS = 500d;
	private const double RETRY_SLEEP_GROWTH_FACTOR = 1.5;
	private const double MAX_RETRY_SLEEP = 5000d;
	private const int MAX_RETRIES = 5;

	private string keyId;
	private string key;
	private string fullPath;
	private long offset;
	private long length;
	private MemoryStream outBuffer;
	private DataTransferDelegate dtd;

	public B2DownloadFileRequest (string theKeyId, string theKey, string theFullPath, long theOffset, long theLength, MemoryStream theOutBuffer, DataTransferDelegate theDTD)
	{
		keyId = theKeyId;
		key = theKey;
		fullPath = theFullPath;
		offset = theOffset;
		length = theLength;
		outBuffer = theOutBuffer;
		dtd = theDTD;
	}
	public bool DownloadFile (TargetConnectionDelegate theTCD, ref FError error)
	{
		log.Debug ("b2 download-file");
		// Backoff example: sleeps of 500, 750, 1125 and 1687 ms (the cast truncates 1687.5),
		// growing by 1.5 and capped at 5000. A nonzero b2RetryAfter in the error sets the sleep
		// instead and does not advance the backoff.
		double retrySleepTimeMillis = INITIAL_RETRY_SLEEP_MILLIS;
		bool ret = true;
		int tryCount = 1;
		for (;;) {
			B2Config b2c = B2ConfigFactory.SharedB2ConfigFactory.AcquireB2Config (keyId, key, theTCD, ref error);
			if (b2c == null) {
				ret = false;
				break;
			}
			
			ret = DownloadFileOnce (b2c, ref error);
			if (ret || error.Code != 401) {
				// Note: don't release the B2Config on a 401. DownloadFile will retry with a new B2Config in that case.
				B2ConfigFactory.SharedB2ConfigFactory.ReleaseB2Config (b2c, keyId);
			}
			
			if (ret) {
				// success
				break;
			}
			if (!error.IsTransientError() && error.Code != 401) {
				// fatal error. quit.
				break;
			}

			// do at least MinimumRetries before asking target connection if it wants to retry
			if (tryCount >= B2.MinimumRetries) {
				if (theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError (ref error)) {
					log.DebugFormat ("request failed and no retry requested: {0}", error.Description);
					break;
				}
			}

			double millisToSleepThisTime = 0;
			if (error.UserInfo.ContainsKey("b2RetryAfter")) {
				millisToSleepThisTime = error.UserInfo.GetInt("b2RetryAfter") * 1000d;
			}
			if (millisToSleepThisTime == 0) {
				millisToSleepThisTime = retrySleepTimeMillis;
				retrySleepTimeMillis *= RETRY_SLEEP_GROWTH_FACTOR;
				if (retrySleepTimeMillis > MAX_RETRY_SLEEP) {
					retrySleepTimeMillis = MAX_RETRY_SLEEP;
				}
			}
			
			log.DebugFormat("sleeping for {0}ms", millisToSleepThisTime);
			Thread.Sleep((int)millisToSleepThisTime);
			log.Debug("retrying");
			tryCount++;
		}
		return ret;
	}
	private bool DownloadFileOnce (B2Config theB2Config, ref FError error)
	{
		log.Debug ("downloading file");
		// Empties the buffer so bytes from a failed earlier attempt do not end up in front of the
		// retry's data.
		outBuffer.SetLength (0);
		HTTPConnection conn = new HTTPConnection (new Uri (theB2Config.DownloadUrlString + "/file" + Uri.EscapeUriString (fullPath)), "GET");
		conn.SetRequestHeader ("User-Agent", B2.GetArqUserAgent ());
		conn.SetRequestHeader ("Authorization", theB2Config.AuthorizationToken);
		if (length > 0) {
			// HTTP ranges are inclusive, so offset 100 with length 50 requests bytes 100-149. A
			// length of zero or less fetches the whole file.
			conn.AddRange (offset, offset + length - 1);
		}
		if (!conn.ExecuteRequest (null, 0, 0, outBuffer, null, ref error)) {
			return false;
		}
		// 206 is the partial-content reply to a range request. Any other code is turned into an
		// FError parsed from the body.
		if (conn.ResponseCode != 200 && conn.ResponseCode != 206) {
			B2ErrorResult ber = new B2ErrorResult (conn, outBuffer);
			error = ber.Error;
			return false;
		}

		return true;
	}
}
}
