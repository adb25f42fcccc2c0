/*
 * Client for a local agent's HTTP API. Each public method packs its arguments into a string-keyed
 * dictionary, sends it to a path on localhost at the configured port, and turns the reply into a
 * bool, a JSON token or a model object such as StorageLocation, BackupPlan or Activity. Every
 * request goes through ExecuteRequest (a request with a body and a chosen HTTP method) or
 * ExecuteGetRequest (a GET with no body). Both report failure by returning null and filling the
 * ref FError, which the public methods pass on. With encryption on, the JSON body is encrypted and
 * signed with an HMAC over a date header by the APIAuthenticator built from the password, and the
 * reply's HMAC is checked before it is decrypted. The single instance is Shared: its constructor
 * reads the port from config and sets up the authenticator, and SetAppPassword changes the
 * password on the agent before switching the local authenticator to it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Selrinor;
using log4net;
using Newtonsoft.Json.Linq;

namespace Selrinor {
    /// <summary>
    /// The public methods come in two shapes. Calls that only need to know the agent accepted them
    /// return bool and test the response bytes for non-null, ignoring the body. Calls that need
    /// data parse the body as JSON and either return it as JObject or JArray, or wrap it in a model
    /// type. Failure is shown by a null or false result, with the reason in error.
    /// </summary>
    public class ArqAgentAPI {
        /// <summary>
        /// Created once by the static field initializer below, which also runs the private
        /// constructor. The first use of the type therefore reads the config file and sets up
        /// authentication.
        /// </summary>
        public static ArqAgentAPI Shared {get{return _shared;}}
        /// <summary>
        /// The port that every request URL puts after localhost. It holds the config value when the
        /// config file was read, and ArqConfig's default otherwise.
        /// </summary>
        public int AgentRequestPort {get{return _agentRequestPort;}}

        /// <summary>
        /// Returns the last value passed to SetPassword. Nothing here checks that value against the
        /// agent.
        /// </summary>
        public string Password() {
            return _password;
        }
        /// <summary>
        /// Stores the password and rebuilds the APIAuthenticator from it. Every encrypted request
        /// and every GET uses that authenticator for encryption, decryption and HMACs. If building
        /// it fails, the authenticator becomes null and the reason is kept in _initError, which
        /// encrypted requests then return instead of sending anything. A later successful call
        /// replaces the authenticator, and after that _initError is no longer consulted.
        /// </summary>
        public void SetPassword(string thePassword) {
            _password = thePassword;
            FError error = null;
            // Success is decided by the null check on the returned authenticator, not by looking
            // at error.
            _apiAuthenticator = APIAuthenticator.NewWithAppPassword(thePassword, ref error);
            if (_apiAuthenticator == null) {
                log.Error("failed to configure API authentication: " + error.Description);
                _initError = error;
            }
        }
        
        /// <summary>
        /// Domain given to every FError this class creates itself. Errors built from an agent reply
        /// by ErrorFromResponse come from FError.NewFError instead.
        /// </summary>
        public string GetErrorDomain() {
            return "SelrinorAgentAPIErrorDomain";
        }
        /// <summary>
        /// Sends an authenticated POST whose body is an empty JSON object. True means the agent
        /// answered 200, the reply's HMAC matched and the reply decrypted; the reply body itself is
        /// discarded.
        /// </summary>
        public bool LogIn(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] resp = ExecuteRequest("/api/v1/login", "POST", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// Unlike the JToken helpers, this parses the reply with JObjectWithData, so the result is
        /// typed as an object and a parse failure is reported through error. A transport failure
        /// returns null before any parsing.
        /// </summary>
        public JObject LoadArq5Settings(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] resp = ExecuteRequest("/api/v1/loadSelrinor5Settings", "POST", parms, ref error);
            if (resp == null) {
                return null;
            }
            return JSONSerialization.JObjectWithData(resp, ref error);
        }
        /// <summary>
        /// The GET helper returns whatever JSON token the agent sends, object or array, without
        /// checking its shape. Callers must test the type themselves.
        /// </summary>
        public JToken CombinedInfo(ref FError error) {
            return ExecuteJSONGetRequest("/api/v1/combinedInfo", ref error);
        }
        /// <summary>
        /// Same pattern as CombinedInfo, on the stats path. The shape of the token is again left to
        /// the caller.
        /// </summary>
        public JToken Stats(ref FError error) {
            return ExecuteJSONGetRequest("/api/v1/stats", ref error);
        }
        /// <summary>
        /// The first of four calls sharing the /api/v1/cacheUsage prefix: start, status, send and
        /// cancel. Each is a separate request, and this class keeps no report state between them.
        /// </summary>
        public bool StartCacheUsageReport(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] resp = ExecuteRequest("/api/v1/cacheUsage/start", "POST", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// A reply that parses but is not a JSON object comes back as null from the as-cast, and
        /// error is left as it was. So a null here does not by itself show that error was filled.
        /// </summary>
        public JObject CacheUsageReportStatus(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/cacheUsage/status", ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// Returns the agent's result string. Unlike the plain as-cast getters, a reply that is not
        /// an object is turned into an explicit error here.
        /// </summary>
        public string SendCacheUsageReport(string theEmailAddress, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["emailAddress"] = theEmailAddress;
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/cacheUsage/send", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            JObject respJO = respJSON as JObject;
            if (respJO == null) {
                error = new FError(GetErrorDomain(), -1, "unexpected response to cache usage send");
                return null;
            }
            return JObjects.StringValue(respJO, "result");
        }
        
        /// <summary>
        /// Posts to the cancel endpoint with an empty body. As with the other bool methods, only
        /// acceptance is reported.
        /// </summary>
        public bool CancelCacheUsageReport(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] resp = ExecuteRequest("/api/v1/cacheUsage/cancel", "POST", parms, ref error);
            return resp != null;
        }
        
        /// <summary>
        /// Adds a storage location from a refresh token and wraps the agent's reply in a
        /// StorageLocation. A reply that is not an object reaches that constructor as null through
        /// the as-cast.
        /// </summary>
        public StorageLocation AddAmazonDriveStorageLocationWithRefreshToken(string theRefreshToken, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["refreshToken"] = theRefreshToken;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addAmazonDriveStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// Same request shape as the refresh-token adder, with the value sent under the key secret.
        /// </summary>
        public StorageLocation AddDropboxStorageLocationWithSecret(string theSecret, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["secret"] = theSecret;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addDropboxStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        
        /// <summary>
        /// Converts the array reply into BackupPlan objects in the order the agent sent them. An
        /// empty array gives an empty list, not null, and a reply that is not an array sets error.
        /// An element that is not a JSON object makes the explicit cast throw out of this method,
        /// since nothing here catches it.
        /// </summary>
        public List<BackupPlan> AllBackupPlans(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/backups/all", ref error);
            if (respJSON == null) {
                return null;
            }
            JArray jarr = respJSON as JArray;
            if (jarr == null) {
                error = new FError(GetErrorDomain(), -1, "response is not an array");
                return null;
            }
            List<BackupPlan> ret = new List<BackupPlan>();
            foreach (JToken obj in jarr) {
                BackupPlan bp = new BackupPlan((JObject)obj);
                ret.Add(bp);
            }
            return ret;
        }
        /// <summary>
        /// Mirror of AllBackupPlans for storage locations, with the same rules for empty arrays,
        /// non-array replies and element casts.
        /// </summary>
        public List<StorageLocation> AllStorageLocations(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/storageLocations/all", ref error);
            if (respJSON == null) {
                return null;
            }
            JArray jarr = respJSON as JArray;
            if (jarr == null) {
                error = new FError(GetErrorDomain(), -1, "response is not an array");
                return null;
            }
            List<StorageLocation> ret = new List<StorageLocation>();
            foreach (JToken obj in jarr) {
                StorageLocation sl = new StorageLocation((JObject)obj);
                ret.Add(sl);
            }
            return ret;
        }
        /// <summary>
        /// The limit goes into the query string: a limit of 50 gives
        /// /api/v1/activities/all?limit=50. When the reply is not an array, ret is already null
        /// from the as-cast, so returning it after setting error still reports failure.
        /// </summary>
        public JArray AllActivitiesWithLimit(long theLimit, ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/activities/all?limit=" + theLimit.ToString(), ref error);
            if (respJSON == null) {
                return null;
            }
            JArray ret = respJSON as JArray;
            if (!(respJSON is JArray)) {
                error = new FError(GetErrorDomain(), -1, "all-activities response is not a JSON array");
            }
            return ret;
        }
        /// <summary>
        /// Reads the integer logLevel field from the reply object. SetLogLevel writes the same
        /// value with a PUT on this path.
        /// </summary>
        public int? LogLevel(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/logLevel", ref error);
            if (respJSON == null) {
                return null;
            }
            return JObjects.IntValue(respJSON as JObject, "logLevel");
        }
        /// <summary>
        /// The keys accessKeyId, secretAccessKey and regionName match those of the S3-style adders
        /// below. The reply must be an array, which ToObject converts into a list of strings.
        /// </summary>
        public List<string> S3BucketNamesForURL(string theURL, string theS3AccessKeyId, string theS3SecretAccessKey, string theRegionName, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["url"] = theURL;
            parms["accessKeyId"] = theS3AccessKeyId;
            parms["secretAccessKey"] = theS3SecretAccessKey;
            parms["regionName"] = theRegionName;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/s3BucketNames", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            JArray arr = respJSON as JArray;
            if (!(respJSON is JArray)) {
                error = new FError(GetErrorDomain(), -1, "response is not a JSON array");
                return null;
            }
            return arr.ToObject<List<string>>();
        }
        
        /// <summary>
        /// Plain GET; the reply object is returned unchanged.
        /// </summary>
        public JObject ResumeDate(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/resumeDate", ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// Issued as a GET, not a POST, with no parameters. The reply object is returned unchanged.
        /// </summary>
        public JObject SuppressAllUserNotifications(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/suppressAllUserNotifications", ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// The resume time is expected in UTC, as the parameter name states, and is handed to
        /// SetDate under resumeDate as given. Only acceptance of the request is reported.
        /// </summary>
        public bool PauseBackupsUntil(DateTime theResumeDateUtc, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms.SetDate("resumeDate", theResumeDateUtc);
            byte[] respData = ExecuteRequest("/api/v1/backups/pauseAll", "POST", parms, ref error);
            return respData != null;
        }
        
        /// <summary>
        /// Counterpart of PauseBackupsUntil. It needs no parameters, so the body is an empty JSON
        /// object.
        /// </summary>
        public bool ResumeBackups(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] respData = ExecuteRequest("/api/v1/backups/resumeAll", "POST", parms, ref error);
            return respData != null;
        }
        
        /// <summary>
        /// Sets the common shape of the S3-style adders: key id, secret, bucket name, a
        /// createBucket flag and a region, returning the StorageLocation the agent created. The
        /// variants below differ in their endpoint and in whether they send regionName, endpoint or
        /// neither.
        /// </summary>
        public StorageLocation AddS3StorageLocation(string theS3AccessKeyId, string theS3SecretAccessKey, string theBucketName, bool theCreateBucket, string theRegionName, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["accessKeyId"] = theS3AccessKeyId;
            parms["secretAccessKey"] = theS3SecretAccessKey;
            parms["bucketName"] = theBucketName;
            parms["createBucket"] = theCreateBucket;
            parms["regionName"] = theRegionName;

            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addS3StorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// Same five fields as AddS3StorageLocation, sent to its own endpoint.
        /// </summary>
        public StorageLocation AddWasabiStorageLocation(string theS3AccessKeyId, string theS3SecretAccessKey, string theBucketName, bool theCreateBucket, string theRegionName, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["accessKeyId"] = theS3AccessKeyId;
            parms["secretAccessKey"] = theS3SecretAccessKey;
            parms["bucketName"] = theBucketName;
            parms["createBucket"] = theCreateBucket;
            parms["regionName"] = theRegionName;

            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addWasabiStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// This variant sends neither a region nor an endpoint, only credentials, bucket name and
        /// createBucket.
        /// </summary>
        public StorageLocation AddFilebaseStorageLocation(string theS3AccessKeyId, string theS3SecretAccessKey, string theBucketName, bool theCreateBucket, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["accessKeyId"] = theS3AccessKeyId;
            parms["secretAccessKey"] = theS3SecretAccessKey;
            parms["bucketName"] = theBucketName;
            parms["createBucket"] = theCreateBucket;

            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addFilebaseStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// Sends an endpoint string in place of the region.
        /// </summary>
        public StorageLocation AddMegaS4StorageLocation(string theS3AccessKeyId, string theS3SecretAccessKey, string theBucketName, bool theCreateBucket, string theEndpoint, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["accessKeyId"] = theS3AccessKeyId;
            parms["secretAccessKey"] = theS3SecretAccessKey;
            parms["bucketName"] = theBucketName;
            parms["createBucket"] = theCreateBucket;
            parms["endpoint"] = theEndpoint;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addMegaS4StorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// Same fields as the previous variant, but the endpoint parameter comes before the bucket
        /// name. Callers passing these positionally must follow this order.
        /// </summary>
        public StorageLocation AddStorjStorageLocation(string theS3AccessKeyId, string theS3SecretAccessKey, string theEndpoint, string theBucketName, bool theCreateBucket, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["accessKeyId"] = theS3AccessKeyId;
            parms["secretAccessKey"] = theS3SecretAccessKey;
            parms["endpoint"] = theEndpoint;
            parms["bucketName"] = theBucketName;
            parms["createBucket"] = theCreateBucket;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addStorjStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        
        /// <summary>
        /// Sends the id under storageLocationDbId, while UpdateStorageLocation sends
        /// storageLocationId; each endpoint expects its own key. The parsed reply is only checked
        /// for null.
        /// </summary>
        public bool UpdateNameForStorageLocationDbId(string theName, long theSLDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationDbId"] = theSLDbId;
            parms["name"] = theName;

            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/storageLocations/updateName", "POST", parms, ref error);
            return respJSON != null;
        }

        /// <summary>
        /// Each credential and connection field goes through SetIfNotNil, while the storage
        /// location id is assigned directly. The reply is not parsed, so the bool reports only
        /// whether the agent accepted the change.
        /// </summary>
        public bool UpdateStorageLocation(
                string theUsername,
                string thePassword,
                string thePrivateKeyPath,
                string thePrivateKeyPassphrase,
                string theHostname,
                long? thePort,
                string thePath,
                long theStorageLocationDbId,
                ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms.SetIfNotNil("username", theUsername);
            parms.SetIfNotNil("password", thePassword);
            parms.SetIfNotNil("privateKeyPath", thePrivateKeyPath);
            parms.SetIfNotNil("privateKeyPassphrase", thePrivateKeyPassphrase);
            parms.SetIfNotNil("hostname", theHostname);
            // Boxing a null long? produces a null reference, so an absent port reaches SetIfNotNil
            // as null rather than as an empty Nullable.
            parms.SetIfNotNil("port", (object)thePort);
            parms.SetIfNotNil("path", thePath);
            parms["storageLocationId"] = theStorageLocationDbId;
            
            byte[] respData = ExecuteRequest("/api/v1/storageLocations/updateCredentials", "POST", parms, ref error);
            return respData != null;
        }
        /// <summary>
        /// Lists buckets for the given key pair and turns each array element into a string-keyed
        /// dictionary. A reply that is not an array sets error and returns null.
        /// </summary>
        public List<Dictionary<string,object>> B2Buckets(string theKeyId, string theApplicationKey, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["keyId"] = theKeyId;
            parms["applicationKey"] = theApplicationKey;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/b2Buckets", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            JArray arr = respJSON as JArray;
            if (!(respJSON is JArray)) {
                error = new FError(GetErrorDomain(), -1, "response is not a JSON array");
                return null;
            }
            return arr.ToObject<List<Dictionary<string,object>>>();
        }
        /// <summary>
        /// Uses the same key names as B2Buckets, plus bucket name and the createBucket flag.
        /// </summary>
        public StorageLocation AddB2StorageLocation(string theKeyId, string theApplicationKey, string theBucketName, bool theCreateBucket, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["keyId"] = theKeyId;
            parms["applicationKey"] = theApplicationKey;
            parms["bucketName"] = theBucketName;
            parms["createBucket"] = theCreateBucket;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addB2StorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        
        /// <summary>
        /// Returns the raw array only after checking its type, so a non-array JToken never comes
        /// back from here.
        /// </summary>
        public JArray GCSBuckets(string theRefreshToken, string theProjectNumber, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["refreshToken"] = theRefreshToken;
            parms["projectNumber"] = theProjectNumber;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/gcsBuckets", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            if (!(respJSON is JArray)) {
                error = new FError(GetErrorDomain(), -1, "unexpected response from /api/v1/gcsBuckets -- not an array");
                return null;
            }
            return respJSON as JArray;
        }
        /// <summary>
        /// Sends all seven fields unconditionally. Region and storage class are passed as plain
        /// strings, with no check in this method.
        /// </summary>
        public StorageLocation AddGCSStorageLocation(
                string theEmailAddress, string theRefreshToken,
                string theProjectNumber, string theBucketName,
                bool theCreateBucket, string theRegionName, string theStorageClass,
                ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["emailAddress"] = theEmailAddress;
            parms["refreshToken"] = theRefreshToken;
            parms["projectNumber"] = theProjectNumber;
            parms["bucketName"] = theBucketName;
            parms["createBucket"] = theCreateBucket;
            parms["regionName"] = theRegionName;
            parms["storageClass"] = theStorageClass;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addGCSStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// The storage location is serialized with its own ToJSON and nested under storageLocation,
        /// next to the password.
        /// </summary>
        public StorageLocation AddGoogleStorageLocation(StorageLocation theSL, string thePassword, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocation"] = theSL.ToJSON();
            parms["password"] = thePassword;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addGoogleStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// The useAppData flag is sent as a JSON boolean alongside the email address and token.
        /// </summary>
        public StorageLocation AddGoogleDriveStorageLocation(string theEmailAddress, string theRefreshToken, bool theUseAppData, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["emailAddress"] = theEmailAddress;
            parms["refreshToken"] = theRefreshToken;
            parms["useAppData"] = theUseAppData;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addGoogleDriveStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// Both forms share this endpoint and differ only in the isSharePoint flag.
        /// </summary>
        public StorageLocation AddMSGraphStorageLocationWithRefreshToken(string theRefreshToken, bool theIsSharePoint, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["refreshToken"] = theRefreshToken;
            parms["isSharePoint"] = theIsSharePoint;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addMSGraphStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// The access token is sent under the key secret, not accessToken.
        /// </summary>
        public StorageLocation AddPCloudStorageLocation(string theAccessToken, string theHostname, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["secret"] = theAccessToken;
            parms["hostname"] = theHostname;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addPCloudStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// Hostname, port, username and usePassword are always set, while the password, key file,
        /// passphrase and initial path go through SetIfNotNil.
        /// </summary>
        public StorageLocation AddSFTPStorageLocation(
                string theHostname,
                int thePort,
                string theUsername,
                bool theUsePassword,
                string thePassword,
                string thePrivateKeyFile,
                string thePrivateKeyPassphrase,
                string theInitialPath,
                ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["hostname"] = theHostname;
            parms["port"] = thePort;
            parms["username"] = theUsername;
            parms["usePassword"] = theUsePassword;
            parms.SetIfNotNil("password", thePassword);
            parms.SetIfNotNil("privateKeyFile", thePrivateKeyFile);
            parms.SetIfNotNil("privateKeyPassphrase", thePrivateKeyPassphrase);
            parms.SetIfNotNil("initialPath", theInitialPath);
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addSFTPStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// Takes the server URL and region from the caller, instead of tying the adder to a fixed
        /// endpoint as the named S3-style variants do.
        /// </summary>
        public StorageLocation AddS3CompatibleStorageLocation(string theServerURL, string theRegion, string theAccessKeyId, string theSecretAccessKey, string theBucketName, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["serverURL"] = theServerURL;
            parms["region"] = theRegion;
            parms["accessKeyId"] = theAccessKeyId;
            parms["secretAccessKey"] = theSecretAccessKey;
            parms["bucketName"] = theBucketName;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addS3CompatibleStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// Same body as AddS3CompatibleStorageLocation plus storageLocationId, which names the
        /// location to change. The agent returns the updated location.
        /// </summary>
        public StorageLocation UpdateS3CompatibleStorageLocation(string theServerURL, string theRegion, string theAccessKeyId, string theSecretAccessKey, string theBucketName, long theSLDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["serverURL"] = theServerURL;
            parms["region"] = theRegion;
            parms["accessKeyId"] = theAccessKeyId;
            parms["secretAccessKey"] = theSecretAccessKey;
            parms["bucketName"] = theBucketName;
            parms["storageLocationId"] = theSLDbId;

            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/updateS3CompatibleStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        
        /// <summary>
        /// Names the folder by a disk identifier and a path relative to it.
        /// AddFolderStorageLocationWithPath takes a single path instead.
        /// </summary>
        public StorageLocation AddFolderStorageLocationWithDiskIdentifierAndRelativePath(string theDiskIdentifier, string theRelativePath, string theName, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["diskIdentifier"] = theDiskIdentifier;
            parms["relativePath"] = theRelativePath;
            parms["name"] = theName;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addFolderStorageLocationWithDiskIdentifierAndRelativePath", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// Path-based form of the folder adder above. Both send a display name.
        /// </summary>
        public StorageLocation AddFolderStorageLocationWithPath(string thePath, string theName, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["path"] = thePath;
            parms["name"] = theName;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/addFolderStorageLocationWithPath", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new StorageLocation(respJSON as JObject);
        }
        /// <summary>
        /// The id is part of the URL path, so 42 gives /api/v1/storageLocations/42. The DELETE
        /// still carries an encrypted empty JSON object as its body.
        /// </summary>
        public bool DeleteStorageLocationWithDbId(long theSLDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] respData = ExecuteRequest("/api/v1/storageLocations/" + theSLDbId.ToString(), "DELETE", parms, ref error);
            return respData != null;
        }
        /// <summary>
        /// The out flag is set to false first because C# requires it to be assigned on every path,
        /// including the early null return. Both flags are then read with BoolValue from the reply
        /// object.
        /// </summary>
        public bool? EmailVerificationRequiredForEmailAddress(string theEmailAddress, out bool twoFactorAuthenticationRequired, ref FError error) {
            twoFactorAuthenticationRequired = false;
            
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["emailAddress"] = theEmailAddress;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/accounts/emailVerificationRequired", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            JObject o = respJSON as JObject;
            bool ret = JObjects.BoolValue(o, "emailVerificationRequired");
            twoFactorAuthenticationRequired = JObjects.BoolValue(o, "twoFactorAuthenticationRequired");
            return ret;
        }
        /// <summary>
        /// Posts the account password and the storage region name. Only acceptance is reported; the
        /// reply body is ignored.
        /// </summary>
        public bool ConvertToArqPremiumTrialWithPasswordAndRegionName(string theAccountPassword, string theSelrinorPremiumStorageRegionName, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["selrinorPremiumAccountPassword"] = theAccountPassword;
            parms["storageRegionName"] = theSelrinorPremiumStorageRegionName;
            byte[] respData = ExecuteRequest("/api/v1/convertToSelrinorPremiumTrial", "POST", parms, ref error);
            return respData != null;
        }
        /// <summary>
        /// Starts from the plan's own ToJSON dictionary, passes blobStorageClass with the constant
        /// STANDARD and the two passwords through SetIfNotNil, then sends it all with PUT. The
        /// saved plan the agent returns is wrapped in a new BackupPlan.
        /// </summary>
        public BackupPlan SaveBackupPlan(BackupPlan theBackupPlan, string theEncryptionPassword, string theReportAuthenticationPassword, ref FError error) {
            Dictionary<string, object> parms = theBackupPlan.ToJSON();
            parms.SetIfNotNil("blobStorageClass", "STANDARD");
            parms.SetIfNotNil("encryptionPassword", theEncryptionPassword);
            parms.SetIfNotNil("reportAuthenticationPassword", theReportAuthenticationPassword);
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/backups", "PUT", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new BackupPlan(respJSON as JObject);
        }
        
        /// <summary>
        /// Sends the verification code together with the email address and the new password. The
        /// reply body is ignored.
        /// </summary>
        public bool SetAccountPassword(string theEmailAddress, string theVerificationCode, string thePassword, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["emailAddress"] = theEmailAddress;
            parms["verificationCode"] = theVerificationCode;
            parms["password"] = thePassword;
            byte[] respData = ExecuteRequest("/api/v1/accounts/setPassword", "POST", parms, ref error);
            return respData != null;
        }
        /// <summary>
        /// Returns the reply object. A non-object reply becomes null through the as-cast, as in
        /// LicenseInfo and LastIncludedVersion below.
        /// </summary>
        public JObject StartSelrinor7TrialWithEmailAddress(string theEmailAddress, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["emailAddress"] = theEmailAddress;
            JToken resp = ExecuteJSONRequestWithURI("/api/v1/startSelrinor7Trial", "POST", parms, ref error);
            if (resp == null) {
                return null;
            }
            return resp as JObject;
        }
        public JObject LicenseInfo(string theLicenseCode, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["licenseCode"] = theLicenseCode;
            JToken resp = ExecuteJSONRequestWithURI("/api/v1/licenseInfo", "POST", parms, ref error);
            if (resp == null) {
                return null;
            }
            return resp as JObject;
        }
        public JObject LastIncludedVersion(string theLicenseCode, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["licenseCode"] = theLicenseCode;
            JToken resp = ExecuteJSONRequestWithURI("/api/v1/lastIncludedVersion", "POST", parms, ref error);
            if (resp == null) {
                return null;
            }
            return resp as JObject;
        }
        /// <summary>
        /// The two-factor key is added only when a code is given, so callers without one send just
        /// the license code and password.
        /// </summary>
        public JObject ActivateArqPremiumLicenseCode(string theLicenseCode, string thePassword, string theTwoFactorAuthenticationCode, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["licenseCode"] = theLicenseCode;
            parms["selrinorPremiumPassword"] = thePassword;
            if (theTwoFactorAuthenticationCode != null) {
                parms["twoFactorAuthenticationCode"] = theTwoFactorAuthenticationCode;
            }
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/activateSelrinorPremiumLicenseCode", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        public JObject ActivateSelrinor7LicenseCode(string theLicenseCode, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["licenseCode"] = theLicenseCode;
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/activateSelrinor7LicenseCode", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        
        /// <summary>
        /// Same optional two-factor handling as ActivateArqPremiumLicenseCode. Success means the
        /// agent accepted the password.
        /// </summary>
        public bool VerifyAccountPasswordForEmailAddress(string thePassword, string theEmailAddress, string theTwoFactorAuthenticationCode, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["emailAddress"] = theEmailAddress;
            parms["password"] = thePassword;
            if (theTwoFactorAuthenticationCode != null) {
                parms["twoFactorAuthenticationCode"] = theTwoFactorAuthenticationCode;
            }
            byte[] respData = ExecuteRequest("/api/v1/accounts/verifyPassword", "POST", parms, ref error);
            return respData != null;
        }
        /// <summary>
        /// The request is signed and encrypted under the current password. Only after the agent
        /// accepts the new one does SetPassword switch the local authenticator, so this request
        /// still matches the password the agent holds when it arrives.
        /// </summary>
        public bool SetAppPassword(string thePassword, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["newPassword"] = thePassword;
            byte[] respData = ExecuteRequest("/api/v1/settings/setAppPassword", "POST", parms, ref error);
            if (respData == null) {
                return false;
            }
            SetPassword(thePassword);
            return true;
        }
        
        public bool DeactivateLicense(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] resp = ExecuteRequest("/api/v1/deactivateLicense", "POST", parms, ref error);
            if (resp == null) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// POST with an empty body; the refreshed license object from the reply is returned.
        /// </summary>
        public JObject RefreshLicense(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/refreshLicense", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// A null key id or PEM is replaced with an empty string, so both keys are always present.
        /// The group UUID key is added only when one is given.
        /// </summary>
        public bool SetProGroupWithScriptKeyId(string theScriptKeyId, string thePrivateKeyPEM, string theGroupUUID, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["scriptKeyId"] = theScriptKeyId ?? "";
            parms["privateKeyPEM"] = thePrivateKeyPEM ?? "";
            if (theGroupUUID != null) {
                parms["groupUUID"] = theGroupUUID;
            }
            byte[] resp = ExecuteRequest("/api/v1/setProGroup", "POST", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// Writes the level with a PUT to the same path that LogLevel reads with a GET.
        /// </summary>
        public bool SetLogLevel(int theLogLevel, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["logLevel"] = theLogLevel;
            byte[] resp = ExecuteRequest("/api/v1/logLevel", "PUT", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// Returns the reply when it is an array; any other reply shape becomes null through the
        /// as-cast.
        /// </summary>
        public JArray NetworkVolumes(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/networkVolumes", ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JArray;
        }
        /// <summary>
        /// Takes the same fields as SaveNetworkVolume. The UNC path is always set, while username
        /// and password go through SetIfNotNil.
        /// </summary>
        public bool TestNetworkVolume(string theUNCPath, string theUsername, string thePassword, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["uncPath"] = theUNCPath;
            parms.SetIfNotNil("username", theUsername);
            parms.SetIfNotNil("password", thePassword);
            byte[] resp = ExecuteRequest("/api/v1/testNetworkVolume", "POST", parms, ref error);
            return resp != null;
        }
        public bool SaveNetworkVolume(string theUNCPath, string theUsername, string thePassword, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["uncPath"] = theUNCPath;
            parms.SetIfNotNil("username", theUsername);
            parms.SetIfNotNil("password", thePassword);
            byte[] resp = ExecuteRequest("/api/v1/saveNetworkVolume", "POST", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// Removal is a POST to a delete path with the UNC path in the body, not an HTTP DELETE.
        /// </summary>
        public bool RemoveNetworkVolumeWithUNCPath(string theUNCPath, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["uncPath"] = theUNCPath;
            byte[] resp = ExecuteRequest("/api/v1/deleteNetworkVolume", "POST", parms, ref error);
            return resp != null;
        }

        /// <summary>
        /// Builds the path from the storage location id, plan UUID, folder UUID and the value from
        /// TimeIntervalSince1970 cast to long, which drops any fraction. For example, id 7, UUIDs P
        /// and F and 1500.75 give /api/v1/backupRecords/7/P/F/1500. The UUIDs are inserted into the
        /// path as given.
        /// </summary>
        public bool DeleteBackupRecord(string thePlanUUID, string theBackupFolderUUID, string theEncryptionPassword, long theSLDbId, DateTime theCreationDateUtc, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            string uri = "/api/v1/backupRecords/" + theSLDbId.ToString() + "/" + thePlanUUID + "/" + theBackupFolderUUID + "/" + ((long)theCreationDateUtc.TimeIntervalSince1970()).ToString();
            byte[] resp = ExecuteRequest(uri, "DELETE", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// Uses the raw GET and parses with JArrayWithData, so the result is typed as an array and
        /// a parse failure is reported through error.
        /// </summary>
        public JArray RootFolderNodes(ref FError error) {
            byte[] jsonData = ExecuteGetRequest("/api/v1/rootFolderNodes", ref error);
            if (jsonData == null) {
                return null;
            }
            return JSONSerialization.JArrayWithData(jsonData, ref error);
        }
        /// <summary>
        /// Each of the four ways to name a folder goes through SetIfNotNil. The reply is cast to an
        /// array.
        /// </summary>
        public JArray FolderNodesJSON(string theDiskIdentifier, string theMountPoint, string theRelativePath, string thePath, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms.SetIfNotNil("diskIdentifier", theDiskIdentifier);
            parms.SetIfNotNil("mountPoint", theMountPoint);
            parms.SetIfNotNil("relativePath", theRelativePath);
            parms.SetIfNotNil("path", thePath);
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/folderNodesForPath", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JArray;
        }
        /// <summary>
        /// The plan id goes in the query string. The reply is indexed for smtpPassword and
        /// converted with Value&lt;string&gt;.
        /// </summary>
        public string SMTPPasswordForBackupPlanDbId(long theBackupPlanDbId, ref FError error) {
            string uri = "/api/v1/smtpPassword?planDbId=" + theBackupPlanDbId.ToString();
            JToken respJSON = ExecuteJSONGetRequest(uri, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON["smtpPassword"].Value<string>();
        }
        /// <summary>
        /// The storage location id is sent as the query key storageLocationId. The reply object is
        /// returned unchanged.
        /// </summary>
        public JObject BackupSummariesByPlanUUIDForStorageLocationDbId(long theSlDbId, ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/backupSummariesByBackupSetUUID?storageLocationId=" + theSlDbId.ToString(), ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// Starts the index caching that Arq5Tree waits on. The plan and bucket UUIDs name what to
        /// cache, and the encryption password goes through SetIfNotNil.
        /// </summary>
        public bool StartCachingPackIndexes(long theStorageLocationDbId, string theEncryptionPassword, string thePlanUUID, string theBucketUUID, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["planUUID"] = thePlanUUID;
            parms["storageLocationId"] = theStorageLocationDbId;
            parms["bucketUUID"] = theBucketUUID;
            parms.SetIfNotNil("encryptionPassword", theEncryptionPassword);
            
            byte[] respData = ExecuteRequest("/api/v1/cacheTreeIndexes", "POST", parms, ref error);
            return respData != null;
        }
        /// <summary>
        /// Asks for caching progress with the same three identifiers. Arq5Tree reads the finished
        /// and message fields of this object.
        /// </summary>
        public JObject IndexCachingStatus(long theSLDbId, string thePlanUUID, string theBucketUUID, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theSLDbId;
            parms["planUUID"] = thePlanUUID;
            parms["bucketUUID"] = theBucketUUID;

            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/treeIndexCachingStatus", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// Sent to cancelTreeIndexCaching with the same three identifiers that
        /// StartCachingPackIndexes uses.
        /// </summary>
        public bool StopCachingPackIndexes(long theSLDbId, string thePlanUUID, string theBucketUUID, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theSLDbId;
            parms["planUUID"] = thePlanUUID;
            parms["bucketUUID"] = theBucketUUID;
            byte[] respData = ExecuteRequest("/api/v1/cancelTreeIndexCaching", "POST", parms, ref error);
            return respData != null;
        }
        
        /// <summary>
        /// The limit is always sent, while the starting commit and the encryption password go
        /// through SetIfNotNil. The reply object is returned as is.
        /// </summary>
        public JObject Arq5Commits(long theSLDbId, string thePlanUUID, string theEncryptionPassword, string theBucketUUID, string theStartCommitSHA1, long theLimit, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theSLDbId;
            parms["planUUID"] = thePlanUUID;
            parms.SetIfNotNil("encryptionPassword", theEncryptionPassword);
            parms["bucketUUID"] = theBucketUUID;
            parms.SetIfNotNil("startCommitSHA1", theStartCommitSHA1);
            parms["limit"] = theLimit;
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/selrinor5Commits", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// The plan UUID is sent under backupSetUUID here, not planUUID as in the neighbouring
        /// calls.
        /// </summary>
        public JObject SnapshotGroups(long theSLDbId, string thePlanUUID, string theEncryptionPassword, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["backupSetUUID"] = thePlanUUID;
            parms["storageLocationId"] = theSLDbId;
            parms.SetIfNotNil("encryptionPassword", theEncryptionPassword);
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/snapshotGroups", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// The optional start date is handed to SetDate as a nullable. The ids and limit are always
        /// sent.
        /// </summary>
        public JObject BackupRecordsJSON(long theSLDbId, string thePlanUUID, string theBackupFolderUUID, string theEncryptionPassword, DateTime? theStartDateUtc, int theLimit, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theSLDbId;
            parms["planUUID"] = thePlanUUID;
            parms["backupFolderUUID"] = theBackupFolderUUID;
            parms.SetDate("startDate", theStartDateUtc);
            parms["limit"] = theLimit;
            parms.SetIfNotNil("encryptionPassword", theEncryptionPassword);
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/backupRecords", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// The blob location is nested through its ToJSON. The Tree is built from the whole reply
        /// token, not from an object cast.
        /// </summary>
        public Tree Tree(BlobLoc theTreeBlobLoc, string thePlanUUID, long theStorageLocationDbId, string theEncryptionPassword, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["blobLoc"] = theTreeBlobLoc.ToJSON();
            parms["planUUID"] = thePlanUUID;
            parms["storageLocationId"] = theStorageLocationDbId;
            parms.SetIfNotNil("encryptionPassword", theEncryptionPassword);
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/tree", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new Tree(respJSON);
        }
        /// <summary>
        /// The caller-built dictionary is sent unchanged to the v2 restore path, and the reply
        /// object becomes an Activity.
        /// </summary>
        public Activity Restore(Dictionary<string,object> theParams, ref FError error) {
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v2/restore", "POST", theParams, ref error);
            if (respJSON == null) {
                return null;
            }
            return new Activity(respJSON as JObject);
        }
        /// <summary>
        /// Same as Restore, on the selrinor5Restore path.
        /// </summary>
        public Activity Arq5Restore(Dictionary<string,object> theParams, ref FError error) {
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v2/selrinor5Restore", "POST", theParams, ref error);
            if (respJSON == null) {
                return null;
            }
            return new Activity(respJSON as JObject);
        }
        /// <summary>
        /// Posts the activity UUID to the abort path; only acceptance is reported.
        /// </summary>
        public bool AbortRestoreJob(string theActivityUUID, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["activityUUID"] = theActivityUUID;
            byte[] resp = ExecuteRequest("/api/v1/restore/abort", "POST", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// Same pattern as Restore, for restoring from a search result.
        /// </summary>
        public Activity RestoreFromSearchResult(Dictionary<string,object> theParams, ref FError error) {
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v2/restoreFromSearchResult", "POST", theParams, ref error);
            if (respJSON == null) {
                return null;
            }
            return new Activity(respJSON as JObject);
        }
        /// <summary>
        /// Fetches a tree, and when the agent reports not found it rebuilds the index cache and
        /// asks once more. The first request writes into the local jsonFErr, so a not-found failure
        /// that is then recovered from never reaches the caller's error.
        /// </summary>
        public Arq5Tree Arq5Tree(BlobKey theBlobKey, string theBackupPlanUUID, string theBackupFolderUUID, long theStorageLocationDbId, string theEncryptionPassword, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["blobKey"] = theBlobKey.ToJSON();
            parms["planUUID"] = theBackupPlanUUID;
            parms["bucketUUID"] = theBackupFolderUUID;
            parms["storageLocationId"] = theStorageLocationDbId;
            parms.SetIfNotNil("encryptionPassword", theEncryptionPassword);
            
            FError jsonFErr = null;
            byte[] jsonData = ExecuteRequest("/api/v1/selrinor5Tree", "POST", parms, ref jsonFErr);
            // Only ERROR_NOT_FOUND starts the cache refresh. Any other failure skips to the null
            // check below, which copies it into error.
            if (jsonData == null && jsonFErr.Code == FError.ERROR_NOT_FOUND) {
                log.Info("tree not found; refreshing cache and then trying again");
                if (!StartCachingPackIndexes(theStorageLocationDbId, theEncryptionPassword, theBackupPlanUUID, theBackupFolderUUID, ref error)) {
                    return null;
                }
                // Wait until finished:
                for (;;) {
                    // Polls every 5000 ms with no cap on the number of polls. The wait ends only
                    // when status reports finished, or when a status call fails, in which case
                    // error already holds the reason.
                    System.Threading.Thread.Sleep(5000);
                    JObject status = ArqAgentAPI.Shared.IndexCachingStatus(theStorageLocationDbId, theBackupPlanUUID, theBackupFolderUUID, ref error);
                    if (status == null) {
                        return null;
                    }
                    bool done = JObjects.BoolValue(status, "finished");
                    if (done) {
                        break;
                    }
                    string statusMessage = JObjects.StringValue(status, "message");
                    log.Debug(statusMessage);
                }
                // The single retry after caching; any failure from it is left in jsonFErr.
                jsonData = ExecuteRequest("/api/v1/selrinor5Tree", "POST", parms, ref jsonFErr);
            }
            // jsonFErr reaches the caller's error only here, when no tree data was obtained.
            if (jsonData == null) {
                error = jsonFErr;
                return null;
            }
            // The caller's error is passed straight to the parser.
            return Selrinor.Arq5Tree.NewWithBrowseJSONData(jsonData, ref error);
        }
        /// <summary>
        /// Fetches the log bytes with the decrypting GET and decodes them as UTF-8 inside a try, so
        /// a decode failure becomes an FError.
        /// </summary>
        public string ActivityLogForUUID(string theActivityUUID, ref FError error) {
            byte[] d = ExecuteGetRequest("/api/v1/activities/log/" + theActivityUUID, ref error);
            if (d == null) {
                return null;
            }
            string s = null;
            try {
                s = System.Text.Encoding.UTF8.GetString(d);
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, "error converting log data to text: " + e.Message);
                return null;
            }
            // Turns each LF into CRLF, so a\nb becomes a\r\nb.
            s = s.Replace("\n", "\r\n");
            return s;
        }
        /// <summary>
        /// A reply without an activityErrors array gives an empty list rather than null. The
        /// foreach casts each array element to JObject.
        /// </summary>
        public List<ActivityError> ActivityErrorsForActivityUUID(string theActivityUUID, ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/activities/errors/" + theActivityUUID, ref error);
            if (respJSON == null) {
                return null;
            }
            JArray arr = (respJSON as JObject)["activityErrors"] as JArray;
            List<ActivityError> ret = new List<ActivityError>();
            if (arr != null) {
                foreach (JObject jo in arr) {
                    ret.Add(new ActivityError(jo));
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Returns the reply when it is an array; any other shape becomes null.
        /// </summary>
        public JArray Volumes(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/computer/volumes", ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JArray;
        }
        /// <summary>
        /// The whole plan dictionary from ToJSON is the request body, not just an id.
        /// </summary>
        public JObject BackupTimesForBackupPlan(BackupPlan theBackupPlan, ref FError error) {
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/nextBackupTimeForBackupPlan", "POST", theBackupPlan.ToJSON(), ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// A plan without PlanDbId is refused before any request is made. Only the id is sent.
        /// </summary>
        public JObject StoredSizeForBackupPlan(BackupPlan theBackupPlan, ref FError error) {
            if (!theBackupPlan.PlanDbId.HasValue) {
                error = new FError(GetErrorDomain(), -1, "backup plan has no database id");
                return null;
            }
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["planDbId"] = theBackupPlan.PlanDbId.Value;
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/storedSizeForBackupPlan", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// All three flags are sent explicitly, false values included, along with the plan id.
        /// </summary>
        public bool StartBackupPlanWithDbId(long theBackupPlanDbId, bool theValidate, bool theApplyRetentionRulesOnly, bool theCleanupOnly, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["backupPlanId"] = theBackupPlanDbId;
            parms["applyRetentionRulesOnly"] = theApplyRetentionRulesOnly;
            parms["validate"] = theValidate;
            parms["cleanupOnly"] = theCleanupOnly;
            byte[] respData = ExecuteRequest("/api/v1/backups/start", "POST", parms, ref error);
            return respData != null;
        }
        /// <summary>
        /// Posts only the plan id; the reply body is ignored.
        /// </summary>
        public bool StopBackupPlanWithDbId(long theBackupPlanDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["backupPlanId"] = theBackupPlanDbId;
            byte[] resp = ExecuteRequest("/api/v1/backups/stop", "POST", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// Same body as StopBackupPlanWithDbId, sent to the clearCache path.
        /// </summary>
        public bool ClearCacheForBackupPlanWithDbId(long theBackupPlanDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["backupPlanId"] = theBackupPlanDbId;
            byte[] resp = ExecuteRequest("/api/v1/backups/clearCache", "POST", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// The plan id is sent as planDbId, and the updated plan the agent returns is wrapped in a
        /// new BackupPlan.
        /// </summary>
        public BackupPlan BackupPlanWithArq5BucketsAdded(long theBackupPlanDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["planDbId"] = theBackupPlanDbId;
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/backups/addSelrinor5Buckets", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new BackupPlan(respJSON as JObject);
        }
        /// <summary>
        /// Returns the reply when it is an array; any other shape becomes null.
        /// </summary>
        public JArray LatestBackupActivities(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/activities/latestBackupActivities", ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JArray;
        }
        /// <summary>
        /// The id goes in the path, as in DeleteStorageLocationWithDbId, and the body is an empty
        /// object.
        /// </summary>
        public bool DeleteBackupPlanWithDbId(long theBackupPlanDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] resp = ExecuteRequest("/api/v1/backups/" + theBackupPlanDbId.ToString(), "DELETE", parms, ref error);
            return resp != null;
        }
        public bool CreateTestBackupRecords(long theBackupPlanDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["backupPlanId"] = theBackupPlanDbId;
            byte[] respData = ExecuteRequest("/api/v1/backups/createTestBackupRecords", "POST", parms, ref error);
            return respData != null;
        }
        /// <summary>
        /// The days count is sent as a long together with the plan id.
        /// </summary>
        public bool ThinBackupRecords(long theBackupPlanDbId, long theDays, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["backupPlanId"] = theBackupPlanDbId;
            parms["days"] = theDays;
            byte[] respData = ExecuteRequest("/api/v1/backups/thinBackupRecords", "POST", parms, ref error);
            return respData != null;
        }
        public JArray NetworkInterfaces(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/networkInterfaces", ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JArray;
        }
        /// <summary>
        /// The caller's settings dictionary is sent as the body without changes.
        /// </summary>
        public bool TestEmailSettings(Dictionary<string,object> theSettings, ref FError error) {
            byte[] resp = ExecuteRequest("/api/v1/testEmailSettings", "POST", theSettings, ref error);
            return resp != null;
        }
        /// <summary>
        /// Sets the plan's encryption password. Only acceptance is reported.
        /// </summary>
        public bool ChangeEncryptionPassword(long theBackupPlanDbId, string thePassword, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["backupPlanId"] = theBackupPlanDbId;
            parms["encryptionPassword"] = thePassword;
            byte[] resp = ExecuteRequest("/api/v1/backups/setEncryptionPassword", "POST", parms, ref error);
            if (resp == null) {
                return false;
            }
            return true;
        }
        /// <summary>
        /// The encryption password goes through SetIfNotNil; the storage location id and plan UUID
        /// are always sent.
        /// </summary>
        public bool AdoptBackupSet(long theStorageLocationDbId, string thePlanUUID, string theEncryptionPassword, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theStorageLocationDbId;
            parms["planUUID"] = thePlanUUID;
            parms.SetIfNotNil("encryptionPassword", theEncryptionPassword);
            byte[] resp = ExecuteRequest("/api/v1/other_backups/adopt", "POST", parms, ref error);
            return resp != null;
        }
        public bool SetDualStackHostnameForStorageLocationDbId(bool theDualStackHostname, long theStorageLocationDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["dualStackHostname"] = theDualStackHostname;
            parms["storageLocationId"] = theStorageLocationDbId;
            byte[] resp = ExecuteRequest("/api/v1/storageLocations/setDualStackHostname", "POST", parms, ref error);
            return resp != null;
        }
        public bool ClearCacheForStorageLocationDbId(long theSLDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theSLDbId;
            byte[] resp = ExecuteRequest("/api/v1/storageLocations/clearCache", "POST", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// Sends a DELETE on a path made of the storage location id and then the set UUID. The
        /// reply is decoded and parsed inside a try, so a bad body, or an exception from the
        /// Activity constructor, becomes an FError.
        /// </summary>
        public Activity DeleteBackupSet(string theBackupSetUUID, long theStorageLocationDbId, ref FError error) {
            string uri = "/api/v1/other_backups/" + theStorageLocationDbId.ToString() + "/" + theBackupSetUUID;
            byte[] respData = ExecuteRequest(uri, "DELETE", new Dictionary<string,object>(), ref error);
            if (respData == null) {
                return null;
            }
            try {
                return new Activity(JToken.Parse(System.Text.Encoding.UTF8.GetString(respData)) as JObject);
            }
            catch (Exception e) {
                log.Debug(e);
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }
        /// <summary>
        /// Same reply parsing as DeleteBackupSet, but the ids travel in a POST body instead of the
        /// path.
        /// </summary>
        public Activity RecoverDeletedBackupSet(string theBackupSetUUID, long theStorageLocationDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theStorageLocationDbId;
            parms["backupSetUUID"] = theBackupSetUUID;
            byte[] respData = ExecuteRequest("/api/v1/other_backups/recover", "POST", parms, ref error);
            if (respData == null) {
                return null;
            }
            try {
                return new Activity(JToken.Parse(System.Text.Encoding.UTF8.GetString(respData)) as JObject);
            }
            catch (Exception e) {
                log.Debug(e);
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }
        /// <summary>
        /// The destination folder node is nested through its ToJSON under destinationParams.
        /// </summary>
        public Activity DownloadBackupSet(long theStorageLocationDbId, string theBackupSetUUID, FolderNode theDestinationFolderNode, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theStorageLocationDbId;
            parms["backupSetUUID"] = theBackupSetUUID;
            parms["destinationParams"] = theDestinationFolderNode.ToJSON();
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/backupSets/download", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new Activity(respJSON as JObject);
        }
        /// <summary>
        /// Sends the local backup set path with the target storage location id; the reply becomes
        /// an Activity.
        /// </summary>
        public Activity UploadBackupSet(long theStorageLocationDbId, string theLocalBackupSetPath, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theStorageLocationDbId;
            parms["localBackupSetPath"] = theLocalBackupSetPath;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/backupSets/upload", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return new Activity(respJSON as JObject);
        }
        /// <summary>
        /// The id goes in the query under storageLocationDbId, and the reply object is returned
        /// unchanged.
        /// </summary>
        public JObject SecretsForStorageLocationDbId(long theSLDbId, ref FError error) {
            string uri = "/api/v1/storageLocationSecrets?storageLocationDbId=" + theSLDbId.ToString();
            JToken respJSON = ExecuteJSONGetRequest(uri, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// The storage location id and relative path go in the body; the reply object is returned
        /// as is.
        /// </summary>
        public JObject ItemsByName(long theSLDBId, string theRelativePath, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theSLDBId;
            parms["relativePath"] = theRelativePath;

            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/itemsByNameAtStorageLocation", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        public JObject ArqPremiumStoredSize(string thePlanUUID, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["planUUID"] = thePlanUUID;

            JToken resp = ExecuteJSONRequestWithURI("/api/v1/selrinorPremiumStoredSize", "POST", parms, ref error);
            if (resp == null) {
                return null;
            }
            return resp as JObject;
        }
        /// <summary>
        /// The search calls use v2 paths. Start, cancel and results are separate requests, and no
        /// search state is kept in this class.
        /// </summary>
        public bool StartSearch(string theSearchText, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["searchText"] = theSearchText;
            byte[] respData = ExecuteRequest("/api/v2/startSearch", "POST", parms, ref error);
            return respData != null;
        }
        public bool CancelSearch(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] respData = ExecuteRequest("/api/v2/cancelSearch", "POST", parms, ref error);
            return respData != null;
        }
        /// <summary>
        /// Results are fetched by a POST with an empty body rather than a GET.
        /// </summary>
        public JObject SearchResults(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            JToken resp = ExecuteJSONRequestWithURI("/api/v2/searchResults", "POST", parms, ref error);
            if (resp == null) {
                return null;
            }
            return resp as JObject;
        }
        /// <summary>
        /// Posts the email address to the sendLogFile path; only acceptance is reported.
        /// </summary>
        public bool SendLog(string theEmailAddress, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["emailAddress"] = theEmailAddress;
            byte[] resp = ExecuteRequest("/api/v1/settings/sendLogFile", "POST", parms, ref error);
            if (resp == null) {
                return false;
            }
            return true;
        }
        public JObject Settings(ref FError error) {
            JToken respJSON = ExecuteJSONGetRequest("/api/v1/settings", ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// This flag and the one in SetNotifyAfterExpiration are each written with a PUT to their
        /// own path.
        /// </summary>
        public bool SetAutoUpdate(bool theAutoUpdate, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["autoUpdate"] = theAutoUpdate;
            byte[] resp = ExecuteRequest("/api/v1/autoUpdate", "PUT", parms, ref error);
            return resp != null;
        }
        public bool SetNotifyAfterExpiration(bool theNotifyAfterExpiration, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["notifyAfterExpiration"] = theNotifyAfterExpiration;
            byte[] resp = ExecuteRequest("/api/v1/notifyAfterExpiration", "PUT", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// Returns null, with error set, when the request fails or the reply is not an object.
        /// Otherwise it returns the updateAvailable value.
        /// </summary>
        public bool? CheckForAppUpdate(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/appUpdate/check", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            JObject respJO = respJSON as JObject;
            if (respJO == null) {
                error = new FError(GetErrorDomain(), -1, "response not a JSON object");
                return null;
            }
            return JObjects.BoolValue(respJO, "updateAvailable");
        }
        /// <summary>
        /// Posts the version string under updateVersion; the reply body is ignored.
        /// </summary>
        public bool SkipAppUpdate(string theUpdateVersion, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["updateVersion"] = theUpdateVersion;
            byte[] resp = ExecuteRequest("/api/v1/appUpdate/skip", "POST", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// POST with an empty body; only acceptance is reported.
        /// </summary>
        public bool InstallAppUpdate(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] resp = ExecuteRequest("/api/v1/appUpdate/install", "POST", parms, ref error);
            return resp != null;
        }
        /// <summary>
        /// POST with an empty body to the renew path; the reply body is ignored.
        /// </summary>
        public bool CheckForRenewedArq7License(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] resp = ExecuteRequest("/api/v1/selrinor7License/renew", "POST", parms, ref error);
            return resp != null;
        }
        public JObject Arq5License(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/selrinor5License", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            return respJSON as JObject;
        }
        /// <summary>
        /// The legacy license object becomes the request body after conversion to a dictionary. The
        /// try also turns a conversion exception into an FError.
        /// </summary>
        public JObject ActivateLegacyLicenseJSON(JObject theLegacyLicenseJSON, ref FError error) {
            try {
                Dictionary<string,object> parms = theLegacyLicenseJSON.ToObject<Dictionary<string,object>>();
                JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/activateLegacyLicenseJSON", "POST", parms, ref error);
                if (respJSON == null) {
                    return null;
                }
                return respJSON as JObject;
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }
        /// <summary>
        /// Reads objectLockEnabled from the reply object.
        /// </summary>
        public bool? ObjectLockEnabledForStorageLocationId(long theSLDbId, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationId"] = theSLDbId;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/storageLocations/isObjectLockEnabled", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            JObject obj = respJSON as JObject;
            return JObjects.BoolValue(obj, "objectLockEnabled");
        }
        /// <summary>
        /// The try also covers the as-cast and StringValue, so an exception there becomes an FError
        /// rather than escaping.
        /// </summary>
        public string GoogleOAuthCode(ref FError error) {
            try {
                Dictionary<string, object> parms = new Dictionary<string, object>();
                JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/googleOAuthCode", "POST", parms, ref error);
                if (respJSON == null) {
                    return null;
                }
                return JObjects.StringValue(respJSON as JObject, "code");
            }
            catch (Exception e) {
                error = new FError(GetErrorDomain(), -1, e.Message);
                return null;
            }
        }
        /// <summary>
        /// Calls the proapi path with encryption off. The body is plain JSON, no HMAC header is
        /// sent, and the reply is neither checked against an HMAC nor decrypted before it is parsed
        /// as an object.
        /// </summary>
        public bool? SelrinorProAgentIsRegistered(ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            byte[] respData = ExecuteRequest("/proapi/v1/selrinorProAgentIsRegistered", "POST", parms, false, ref error);
            if (respData == null) {
                return null;
            }
            JObject respJO = JSONSerialization.JObjectWithData(respData, ref error);
            if (respJO == null) {
                return null;
            }
            return JObjects.BoolValue(respJO, "selrinorProAgentIsRegistered");
        }
        /*! @brief Returns a JArray if successful, null on error. */
        public JArray GoogleSharedDrives(string theEmailAddress, string theRefreshToken, ref FError error) {
            // Both inputs are checked before any request, so a missing one is reported without
            // contacting the agent.
            if (theEmailAddress == null) {
                error = new FError(GetErrorDomain(), -1, "missing email address parameter");
                return null;
            }
            if (theRefreshToken == null) {
                error = new FError(GetErrorDomain(), -1, "missing refresh token parameter");
                return null;
            }
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["emailAddress"] = theEmailAddress;
            parms["refreshToken"] = theRefreshToken;
            // Passes true explicitly, which matches the four-argument overload.
            byte[] respData = ExecuteRequest("/api/v1/googleSharedDrives", "POST", parms, true, ref error);
            if (respData == null) {
                return null;
            }
            return JSONSerialization.JArrayWithData(respData, ref error);
        }
        /// <summary>
        /// Two error channels are used. error is set when the request itself fails, while slError
        /// is set only when the token is invalid and the reply carries storageLocationError;
        /// otherwise slError stays as the caller passed it.
        /// </summary>
        public bool? OAuthTokenIsValidForStorageLocationDbId(long theSLDbId, ref FError slError, ref FError error) {
            Dictionary<string, object> parms = new Dictionary<string, object>();
            parms["storageLocationDbId"] = theSLDbId;
            
            JToken respJSON = ExecuteJSONRequestWithURI("/api/v1/oauthTokenIsValidForStorageLocationDbId", "POST", parms, ref error);
            if (respJSON == null) {
                return null;
            }
            JObject obj = respJSON as JObject;
            bool ret = JObjects.BoolValue(obj, "isValid");
            if (!ret && obj.ContainsKey("storageLocationError")) {
                JObject o = obj["storageLocationError"] as JObject;
                slError = FError.NewFError(o);
            }
            return ret;
        }

        // Implementation
        
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// The static initializer runs the private constructor once, when the type is first used.
        /// </summary>
        private static ArqAgentAPI _shared = new ArqAgentAPI();
        /// <summary>
        /// This initializer runs before the constructor body, so the default port remains if the
        /// config file cannot be read.
        /// </summary>
        private int _agentRequestPort = ArqConfig.DefaultAgentRequestPort;
        /// <summary>
        /// The constructor is private because the class is reached only through Shared. The port
        /// falls back to ArqConfig.DefaultAgentRequestPort when the config file cannot be
        /// read, so a missing config still yields a usable client on the default port.
        /// </summary>
        private ArqAgentAPI() {
            FError error = null;
            ArqConfig config = ArqConfig.NewFromFile(ref error);
            if (config == null) {
                log.Error("error reading selrinor config: " + (error?.ToString()));
            } else {
                _agentRequestPort = config.AgentRequestPort;
            }
            // The authenticator is built during construction, so requests made through Shared have
            // one to use.
            SetPassword("password");
        }
        
        /// <summary>
        /// Parses the bytes from ExecuteRequest with JTokenWithData, which reports parse failures
        /// through error.
        /// </summary>
        private JToken ExecuteJSONRequestWithURI(string theURI, string theMethod, Dictionary<string, object> theParams, ref FError error) {
            byte[] json = ExecuteRequest(theURI, theMethod, theParams, ref error);
            if (json == null) {
                return null;
            }
            return JSONSerialization.JTokenWithData(json, ref error);
        }
        /// <summary>
        /// Default overload, with encryption and HMAC on.
        /// </summary>
        private byte[] ExecuteRequest(string theURI, string theMethod, Dictionary<string, object> theParams, ref FError error) {
            return ExecuteRequest(theURI, theMethod, theParams, true, ref error);
        }
        /// <summary>
        /// The steps run in order: build the localhost URL, serialize the parameters to JSON,
        /// encrypt them if asked, sign the encrypted bytes with an HMAC over the date header, send,
        /// require status 200, check the reply's HMAC, then decrypt. Any exception in these steps
        /// is logged at debug level and returned as an FError carrying its message.
        /// </summary>
        private byte[] ExecuteRequest(string theURI, string theMethod, Dictionary<string, object> theParams, bool theEncrypt, ref FError error) {
            try {
                HTTPConnection conn = new HTTPConnection(new Uri("http://localhost:" + _agentRequestPort.ToString() + theURI), theMethod);
                
                conn.ConnectionTimeoutMillis = -1;
                conn.ReadWriteTimeoutMillis = -1;
                // Set on every request, encrypted or not.
                conn.SetRequestHeader("Content-Type", "binary/octet-stream");
                
                // An empty dictionary serializes to {}, so calls without parameters still send a
                // JSON object.
                string json = Newtonsoft.Json.JsonConvert.SerializeObject(theParams);
                byte[] jsonData = System.Text.Encoding.UTF8.GetBytes(json);
                if (theEncrypt) {
                    // Encryption needs the authenticator. When SetPassword failed, the saved
                    // construction error is returned, or a generic one if none was kept.
                    if (_apiAuthenticator == null) {
                        error = _initError;
                        if (error == null) {
                            error = new FError(GetErrorDomain(), -1, "unknown Agent API initialization error");
                        }
                        return null;
                    }
                    // The HMAC below is computed over these encrypted bytes, so encryption has to
                    // come first.
                    jsonData = _apiAuthenticator.Encrypt(jsonData, ref error);
                    if (jsonData == null) {
                        return null;
                    }
                }
                
                // Uses the RFC 1123 pattern in the invariant culture, so the header text does not
                // depend on the machine's locale. The same string also goes into the HMAC, so it
                // must not be rebuilt between the two uses.
                string datestr = DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture);
                conn.SetRequestHeader("X-Selrinor-Date", datestr);
                if (theEncrypt) {
                    conn.SetRequestHeader("X-Selrinor-HMAC", _apiAuthenticator.Base64HMACForDateString(datestr, jsonData));
                }
                byte[] resp = null;
                // The body is read from a read-only stream over the final, possibly encrypted,
                // bytes, and the reply is collected into msout.
                using (MemoryStream msin = new MemoryStream(jsonData, 0, jsonData.Length, false)) {
                    using (MemoryStream msout = new MemoryStream()) {
                        if (!conn.ExecuteRequest(msin, 0, msin.Length, msout, null, ref error)) {
                            return null;
                        }
                        resp = msout.ToArray();
                    }
                }
                // Only 200 counts as success here. The body of any other status is turned into an
                // FError by ErrorFromResponse, before any HMAC check or decryption.
                if (conn.ResponseCode != 200) {
                    error = ErrorFromResponse(resp);
                    return null;
                }
                if (theEncrypt) {
                    // Check HMAC
                    string serverDate = conn.GetResponseHeaderForKey("X-Selrinor-Date");
                    // The reply's HMAC covers the server's date header and the still-encrypted
                    // body. It is checked before decryption, so a body whose HMAC does not match
                    // is never decrypted.
                    string serverHMAC = conn.GetResponseHeaderForKey("X-Selrinor-HMAC");
                    if (!_apiAuthenticator.Base64HMACForDateString(serverDate, resp).Equals(serverHMAC)) {
                        error = new FError(GetErrorDomain(), -1, "HMAC of agent response doesn't match expected");
                        return null;
                    }
                    resp = _apiAuthenticator.Decrypt(resp, ref error);
                }
                // Decrypt reports its failure as null with error set.
                if (resp == null) {
                    return null;
                }
                return resp;
            }
            catch (Exception ex) {
                log.Debug(ex);
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Unlike ExecuteJSONRequestWithURI, this parses with JToken.Parse and catches parse
        /// exceptions itself, turning them into FErrors.
        /// </summary>
        private JToken ExecuteJSONGetRequest(string theURI, ref FError error) {
            byte[] json = ExecuteGetRequest(theURI, ref error);
            if (json == null) {
                return null;
            }
            try {
                return JToken.Parse(System.Text.Encoding.UTF8.GetString(json));
            }
            catch (Exception e) {
                log.Debug(e);
                error = new FError(GetErrorDomain(), -1, e.Message);
            }
            return null;
        }
        /// <summary>
        /// Default GET overload, which decrypts the reply.
        /// </summary>
        private byte[] ExecuteGetRequest(string theURI, ref FError error) {
            return ExecuteGetRequest(theURI, true, ref error);
        }
        /// <summary>
        /// A GET carries no body. The HMAC header is computed over the date string and an empty
        /// byte array, and it is sent whatever theEncrypt is. Any 2xx status is accepted, while the
        /// body-carrying path requires exactly 200.
        /// </summary>
        private byte[] ExecuteGetRequest(string theURI, bool theEncrypt, ref FError error) {
            try {
                HTTPConnection conn = new HTTPConnection(new Uri("http://localhost:" + _agentRequestPort.ToString() + theURI), "GET");
                conn.ConnectionTimeoutMillis = -1;
                conn.ReadWriteTimeoutMillis = -1;
                string datestr = DateTime.UtcNow.ToString("R", CultureInfo.InvariantCulture);
                conn.SetRequestHeader("X-Selrinor-Date", datestr);
                conn.SetRequestHeader("X-Selrinor-HMAC", _apiAuthenticator.Base64HMACForDateString(datestr, new byte[0]));
                byte[] resp = null;
                using (MemoryStream ms = new MemoryStream()) {
                    if (!conn.ExecuteRequest(null, 0, 0, ms, null, ref error)) {
                        return null;
                    }
                    resp = ms.ToArray();
                }
                // For example, 204 passes here but would be treated as an error by ExecuteRequest.
                if (conn.ResponseCode < 200 || conn.ResponseCode > 299) {
                    error = ErrorFromResponse(resp);
                    return null;
                }
                // GET replies are only decrypted; no response HMAC header is read.
                if (theEncrypt) {
                    resp = _apiAuthenticator.Decrypt(resp, ref error);
                    if (resp == null) {
                        return null;
                    }
                }
                return resp;
            }
            catch (Exception ex) {
                log.Debug(ex);
                error = new FError(GetErrorDomain(), -1, ex.Message);
                return null;
            }
        }
        /// <summary>
        /// Starts from a generic agent error with code -1. That error is replaced by the FError
        /// built from the body when the body parses as a JSON object. An empty or non-JSON body
        /// keeps the generic error and logs the parse failure.
        /// </summary>
        private FError ErrorFromResponse(byte[] theResponse) {
            FError ret = new FError(GetErrorDomain(), -1, "agent error");
            try {
                ret = FError.NewFError(JObject.Parse(System.Text.Encoding.UTF8.GetString(theResponse)));
            }
            catch (Exception e) {
                log.Error("failed to parse error response: " + e.Message);
            }
            return ret;
        }
        
        /// <summary>
        /// Why the last SetPassword call could not build an authenticator. ExecuteRequest reads it
        /// when _apiAuthenticator is null.
        /// </summary>
        FError _initError = null;
        /// <summary>
        /// The last value given to SetPassword, returned by Password().
        /// </summary>
        private String _password;
        /// <summary>
        /// Built from the password by SetPassword, and null after a failed build.
        /// </summary>
        private APIAuthenticator _apiAuthenticator;
    }
}
