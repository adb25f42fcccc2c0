/*
 * Sends authorized requests to the Google Drive v2 API and to the OAuth token endpoint. GetTokens
 * trades an authorization code for an access token and a refresh token; an instance is then built
 * for each request from a path or a download URI plus a refresh token. Execute calls ExecuteOnce
 * in a loop, and each pass opens a fresh HTTPConnection, adds the bearer token cached in
 * GoogleDriveFactory.SharedGoogleDriveFactory for that refresh token, and turns non-2xx replies
 * into FErrors. On a 401, or when no token is cached, RequestAccessToken obtains a new access
 * token and stores it back in the shared factory, so later requests with the same refresh token
 * reuse it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json.Linq;
using System.Text;
using log4net;


namespace Selrinor
{
	public class GoogleDriveRequest
	{
		/// <summary>
		/// Returns true only on HTTP 200, filling both ref tokens from the JSON reply. A failed
		/// connection keeps HTTPConnection's error; any other status takes its error from
		/// GoogleDriveErrorResult and leaves the tokens unchanged.
		/// </summary>
		public static bool GetTokens( string theAuthorizationCode, string theRedirectURI, ref string theAccessToken, ref string theRefreshToken, bool theUseAppdata, ref FError error ) {
			Uri url = new Uri( "https://accounts.google.com/o/oauth2/token" );
			HTTPConnection conn = new HTTPConnection( url, "POST" );
			conn.SetRequestHeader( "Content-Type", "application/x-www-form-urlencoded" );
			
			Dictionary<string, string> queryDict = new Dictionary<string, string>();
			queryDict.Add( "code", theAuthorizationCode );
			queryDict.Add( "client_id", Strings.SelrinorDecodedString( GoogleConstants.ClientId ) );
			queryDict.Add( "client_secret", Strings.SelrinorDecodedString( EncodedSecrets.GoogleClientSecret ) );
			queryDict.Add( "redirect_uri", theRedirectURI );
			queryDict.Add( "grant_type", "authorization_code" );
			// theUseAppdata picks the narrower appdata scope instead of drive.file, and both
			// choices add the email scope.
			if ( theUseAppdata ) {
				queryDict.Add( "scope", "https://www.googleapis.com/auth/drive.appdata https://www.googleapis.com/auth/userinfo.email" );
			}
			else {
				queryDict.Add( "scope", "https://www.googleapis.com/auth/drive.file https://www.googleapis.com/auth/userinfo.email" );
			}
			string body = Strings.WWWFormURLEncodedString( queryDict );
			bool ret = false;
			using ( MemoryStream request = new MemoryStream( Encoding.UTF8.GetBytes( body ) ) ) {
				using ( MemoryStream response = new MemoryStream() ) {
					if ( conn.ExecuteRequest( request, 0, request.Length, response, null, ref error ) ) {
						// The body is parsed as JSON only after a 200 status, so a non-JSON
						// error reply produces an FError.
						if ( conn.ResponseCode == 200 ) {
							JToken json = JToken.Parse( Encoding.UTF8.GetString( response.ToArray() ) );
							theAccessToken = json[ "access_token" ].Value<string>();			
							theRefreshToken = json[ "refresh_token" ].Value<string>();				

							ret = true;
						}
						else {
							GoogleDriveErrorResult result = new GoogleDriveErrorResult( "POST " + url, response.ToArray(), conn.GetResponseHeaderForKey( "Content-Type" ), conn.ResponseCode );
							error = result.Error;
							ret = false;
						}
					}
				}
			}
			return ret;
		}
		
		
		/// <summary>
		/// These are the back-off delays in seconds: currentRetrySleep starts at 1, doubles after
		/// each transient retry and is capped at 16, so it runs 1, 2, 4, 8, 16, 16.
		/// </summary>
		private const double INITIAL_RETRY_SLEEP = 1;
		private const double RETRY_SLEEP_GROWTH_FACTOR = 2;
		private const double MAX_RETRY_SLEEP = 16;
		/// <summary>
		/// Only errors in the Google Drive domain and short-body (-35) errors count toward this
		/// limit, so the seventh such retry gives up.
		/// </summary>
		private const int MAX_RETRIES = 6;
		
		private string emailAddress;
		private string method;
		private Uri uri;
		/// <summary>
		/// ExecuteOnce adds these headers to every attempt's connection. SetRequestHeader uses
		/// Dictionary.Add, so setting the same name twice throws.
		/// </summary>
		private Dictionary<string, string> extraRequestHeaders = new Dictionary<string, string>();
		private string refreshToken;
		private int responseCode;
		/// <summary>
		/// The value -1 means no Range header. AddRange sets both ends, and ExecuteOnce forwards
		/// them only when rangeFrom is 0 or more.
		/// </summary>
		private long rangeFrom = -1;
		private long rangeTo;
		
		/// <summary>
		/// thePath should not include a query string.  You use theQueryString for that.
		/// </summary>
		public GoogleDriveRequest( string theEmailAddress, string theMethod, string thePath, string theQueryString, string theRefreshToken ) {
			if ( theQueryString != null ) {
				if ( theQueryString.StartsWith( "?" ) ) {
					throw new Exception( "query string may not start with ?" );
				}
				thePath = thePath + "?" + theQueryString;
			}
			if ( !thePath.StartsWith( "/upload/drive/v2" ) && !thePath.StartsWith( "/drive/v2" ) ) {
				throw new Exception( "path must begin with /upload/drive/v2 or /drive/v2" );
			}

			uri = new Uri( "https://www.googleapis.com" + thePath );
			emailAddress = theEmailAddress;
			method = theMethod;
			refreshToken = theRefreshToken;
		}
		/// <summary>
		/// This constructor takes a ready-made download URI, so no prefix check is done.
		/// emailAddress stays null, which gives RequestAccessToken's revoked message its generic
		/// wording.
		/// </summary>
		public GoogleDriveRequest( Uri theDownloadUri, string theRefreshToken ) {
			uri = theDownloadUri;
			method = "GET";
			refreshToken = theRefreshToken;
		}


		public void SetRequestHeader( string theName, string theValue ) {
			extraRequestHeaders.Add( theName, theValue );
		}
		public void AddRange( long from, long to ) {
			rangeFrom = from;
			rangeTo = to;
		}
		public bool Execute( MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error ) {
			bool ret = false;
			double currentRetrySleep = INITIAL_RETRY_SLEEP;
			int numberOfRetries = 0;
			while ( true ) {
				bool shouldRetry = false;
				bool shouldRetryWhenPutStreamExhausted = false;

				// ExecuteOnce rejects a response stream that is not empty, so any partial body
				// from the previous attempt is cleared first; SetLength(0) also moves Position
				// back to 0.
				theResponseBody.SetLength( 0L );
				if ( ExecuteOnce( theRequestBody, offset, length, theResponseBody, theDTD, ref error ) ) {
					ret = true;
					break;
				}
				
				// Don't retry on ErrorCancelled.
				if ( error.IsErrorWithDomainAndCode( GoogleDrive.GetErrorDomain(), -2 ) ) {
					break;
				}

				// check transient error.
				if ( error.IsTransientError() ) {
					shouldRetry = true;
					shouldRetryWhenPutStreamExhausted = true;
				}
				
				// check if we should get a new AccessToken.
				bool usedNewAccessToken = false;
				// A 401 means the access token was rejected. A fresh token from the refresh token
				// is stored in the shared factory, so the next ExecuteOnce picks it up, and the
				// retry goes ahead without asking theTCD.
				if ( error.IsErrorWithDomainAndCode( GoogleDrive.GetErrorDomain(), 401 )) {
					string newAccessToken = RequestAccessToken( ref error );
					// If the refresh itself fails, error now holds RequestAccessToken's error,
					// such as -26 for a revoked grant, and the loop ends.
					if ( newAccessToken == null ) {
						log.Error( "failed to get new access token: " + error.ToString() );
						break;
					}
					GoogleDriveFactory.SharedGoogleDriveFactory.GoogleDriveDidChangeAccessTokenForRefreshToken( newAccessToken, refreshToken );
					
					shouldRetry = true;
					usedNewAccessToken = true;
				}
				
				// check server or rate limit error  
				bool isServerOrRateLimitError = error.IsErrorWithDomainAndCode( GoogleDrive.GetErrorDomain(), 500 ) || error.IsErrorWithDomainAndCode( GoogleDrive.GetErrorDomain(), 429 );
				
				// check bad-content-length error
				bool isBadContentLengthError = error.Code == -35;
				
				// should we retry?
				if ( !isServerOrRateLimitError && !isBadContentLengthError && !usedNewAccessToken ) {
					// Any error other than 500, 429, -35 or a handled 401 is retried only when it
					// is marked transient and a theTCD exists that agrees.
					if ( !shouldRetry || theTCD == null || !theTCD.TargetConnectionShouldRetryOnTransientError( ref error ) ) {
						log.Error( "request failed and no retry requested: " + method + " " + uri + ": " + error );
						break;
					}
				}
				
				// Retries for errors outside the Google Drive domain are not counted, except
				// -35 from HTTPConnection, which is bounded by MAX_RETRIES.
				if ( error.Domain.Equals( GoogleDrive.GetErrorDomain() ) || isBadContentLengthError ) {
					numberOfRetries++;
				}
				// transient error and retry is requested	
				if ( numberOfRetries > MAX_RETRIES ) {
					log.Error( "retried " + numberOfRetries + " times; giving up: " + method + " " + uri + ": " + error );
					break;
				}
				
				// Only errors that IsTransientError marks wait, and the wait is a random time
				// below one second; every other retry goes again at once.
				if ( shouldRetryWhenPutStreamExhausted ) {
					// sleep some random amount of time
					double sleepTime = new Random().NextDouble();
					
					log.Info( "sleeping " + sleepTime + " seconds before retrying" );
					
					System.Threading.Thread.Sleep( (int)( sleepTime * 1000 ) );
					
					// increase retry sleep in case it fails again
					currentRetrySleep *= RETRY_SLEEP_GROWTH_FACTOR;
					if ( currentRetrySleep > MAX_RETRY_SLEEP ) {
						currentRetrySleep = MAX_RETRY_SLEEP;
					}
				}
				
				// retry
				log.Info( "retrying " + method + " " + uri + " (got error " + error + ")" );
			}
			return ret;
		}
		/// <summary>
		/// Returns the status of the most recent attempt that got a response, even when Execute
		/// failed on it, and 0 if no attempt got one.
		/// </summary>
		public int getResponseCode() {
			return responseCode;
		}


		
		private bool ExecuteOnce( MemoryStream theRequestBody, long offset, long length, MemoryStream theResponseBody, DataTransferDelegate theDTD, ref FError error ) {
			// Execute empties the stream before each call, so this check only stops a direct
			// caller from passing a stream that already holds data.
			if ( theResponseBody.Length > 0 || theResponseBody.Position > 0 ) {
				error = new FError( GoogleDrive.GetErrorDomain(), -1, "GoogleDriveRequest response stream length must be 0" );
				return false;
			}
			
			bool ret = false;
			
			HTTPConnection conn = new HTTPConnection( uri, method );
			DateTime utcNow = DateTime.UtcNow;
			conn.SetRequestDateUtc( utcNow );
			foreach ( string key in extraRequestHeaders.Keys ) {
				conn.SetRequestHeader( key, extraRequestHeaders[key] );
			}
			
			// Tokens are looked up by refresh token, so requests for the same account share one
			// access token.
			string accessToken = GoogleDriveFactory.SharedGoogleDriveFactory.GetGoogleDriveAccessTokenForRefreshToken( refreshToken );
			if ( accessToken == null ) {
				accessToken = RequestAccessToken( ref error );
				if ( accessToken == null ) {
					return false;
				}
				GoogleDriveFactory.SharedGoogleDriveFactory.GoogleDriveDidChangeAccessTokenForRefreshToken( accessToken, refreshToken );
			}
			conn.SetRequestHeader( "Authorization", "Bearer " + accessToken );
			if ( rangeFrom >= 0 ) {
				conn.AddRange( rangeFrom, rangeTo );
			}
			
			log.Debug( method + " " + uri.ToString() );
			if ( !conn.ExecuteRequest( theRequestBody, offset, length, theResponseBody, theDTD, ref error ) ) {
				return false;
			}
			responseCode = conn.ResponseCode;
			// Any 2xx status counts as success and leaves the body in theResponseBody. Every other
			// status becomes an FError built from the body and its Content-Type, and Execute then
			// inspects that error by code.
			if ( responseCode >= 200 && responseCode <= 299 ) {
				log.Debug( "HTTP " + responseCode + "; returning response length=" + theResponseBody.Length );
				ret = true;
			}
			else {
				GoogleDriveErrorResult result = new GoogleDriveErrorResult( method + " " + uri, theResponseBody.ToArray(), conn.GetResponseHeaderForKey( "Content-Type" ), responseCode );
				error = result.Error;
				ret = false;
			}
			return ret;
		}
		
		/// <summary>
		/// Trades the stored refresh token for a new access token and returns null with error set
		/// on any failure. A connection failure keeps HTTPConnection's error, and a non-200 status
		/// becomes a Google Drive domain error whose code is that status, so a 401, 429 or 500 here
		/// is caught by Execute's checks.
		/// </summary>
		private string RequestAccessToken( ref FError error ) {
			log.Debug( "requesting access token" );
			string body = Strings.WWWFormURLEncodedString( new Dictionary<string, string>() {
				{ "client_id", Strings.SelrinorDecodedString( GoogleConstants.ClientId ) },
				{ "client_secret", Strings.SelrinorDecodedString( EncodedSecrets.GoogleClientSecret) },
				{ "refresh_token", refreshToken },
				{ "grant_type", "refresh_token" }
			} );
			string accessToken = null;
			using ( MemoryStream request = new MemoryStream( Encoding.UTF8.GetBytes( body ) ) ) {
				HTTPConnection conn = new HTTPConnection( new Uri ( "https://accounts.google.com/o/oauth2/token" ), "POST" );
				DateTime utcNow = DateTime.UtcNow;
				conn.SetRequestHostHeader();
				conn.SetRequestDateUtc( utcNow );
				conn.SetRequestHeader( "Content-Type", "application/x-www-form-urlencoded" );
				using ( MemoryStream response = new MemoryStream() ) {
					if ( !conn.ExecuteRequest( request, 0, request.Length, response, null, ref error ) ) {
						return null;
					}
						
					if ( conn.ResponseCode != 200 ) {
						// Only JSON error replies are parsed. An error of "invalid_grant" becomes
						// code -26, with a message that names the account when emailAddress is
						// known; a parse failure is logged and falls through to the plain status
						// error.
						if ( conn.GetResponseHeaderForKey( "Content-Type" ) != null && conn.GetResponseHeaderForKey( "Content-Type" ).StartsWith( "application/json" ) ) {
							try {
								string errorResponseBody = Encoding.UTF8.GetString( response.ToArray() );
								log.Debug( "request-access-token returned response code " + conn.ResponseCode + ", response body: " + errorResponseBody );
								string googleError = JToken.Parse( errorResponseBody ).Value<string>( "error" );
								if ( googleError != null && googleError.Equals( "invalid_grant" ) ) {
									string errorDescription = "Selrinor Access to this Google Drive account was revoked";
									if ( emailAddress != null ) {
										errorDescription = "Selrinor access to Google Drive account '" + emailAddress + "' was revoked";
									}
									error = new FError( GoogleDrive.GetErrorDomain(), -26, errorDescription );
									return null;
								}
							} catch ( Exception e ) {
								log.Debug( "exception in GoogleDriveRequest.RequestAccessToken: " + e.Message + "; " + e.StackTrace );
								log.Info( "error parsing json error response: " + e );
							}
						}
						error = new FError( GoogleDrive.GetErrorDomain(), conn.ResponseCode, "Google Drive refresh_token HTTP error " + conn.ResponseCode );
						return null;
					}
					
					string tokenResponse = Encoding.UTF8.GetString( response.ToArray() );
					try {
						// A reply that is not JSON, or one without access_token, throws here and
						// is reported as code -1.
						JToken json = JToken.Parse( tokenResponse );
						accessToken = json[ "access_token" ].Value<string>();
						log.Debug( "accessToken expires in " + json[ "expires_in" ] );
					} catch ( Exception e ) {
						log.Debug( "exception parsing Google Drive request-access-token response: " + e.Message + " -- response length: " + tokenResponse.Length );
						error = new FError( GoogleDrive.GetErrorDomain(), -1, "failed to parse request-access-token output: " + e.Message );
						return null;
					}
				}
			}
			return accessToken;
		}
		
		static readonly log4net.ILog log = log4net.LogManager.GetLogger( MethodBase.GetCurrentMethod().DeclaringType );
	}
}
