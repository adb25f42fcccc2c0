/*
 * Checks the credentials and the destination for each kind of backup storage and builds the URI or
 * bucket list that identifies it. The folder-style verifiers for Google Drive, SFTP, local paths,
 * Microsoft Graph, Dropbox and Amazon Drive share one pattern. Each confirms the account or
 * connection, then looks for README.TXT in the backup data folder through a RemoteFS that has a
 * fresh random upload-set ID. It writes the file if it is missing and destroys that RemoteFS cache
 * in a finally block. The bucket-style verifiers instead return the buckets the credentials can
 * list, and the two bucket-inspection methods decide whether a bucket's top level looks like
 * backup data. Most methods signal failure by returning null or false with error set.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace Selrinor {

    public class TargetVerifier {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The class holds no state besides this instance, so each call builds its own service and
        /// file-system objects.
        /// </summary>
        public static TargetVerifier SharedVerifier {
            get { return sharedVerifier; }
        }
        static TargetVerifier sharedVerifier = new TargetVerifier();

        #region init

        private TargetVerifier() {
        }
        #endregion

        #region public

        /// <summary>
        /// For an existing target, asking for the free bytes at the endpoint's path is the whole
        /// check. The byte count itself is thrown away, and only success or failure matters.
        /// </summary>
        public bool VerifyUpdatedSFTPTarget(Target theTarget, ref FError error) {
            var conn = TargetConnection.NewTargetConnection(theTarget, ref error);
            if (conn == null) {
                return false;
            }
            ulong bytesFree = 0;
            if (!conn.GetFreeBytesAtPath(ref bytesFree, Uris.GetPath(theTarget.Endpoint), null, ref error)) {
                return false;
            }

            return true;
        }

        /// <summary>
        /// GetAbout proves that the refresh token works and supplies the account email, which is
        /// used both to build the item file system and in the returned URI. theUseAppdataFolder
        /// adds "/appdata" in front of both the README path and the URI path.
        /// </summary>
        public Uri VerifyGoogleDriveTarget(string theRefreshToken, bool theUseAppdataFolder, ref FError error) {
            GoogleDrive drive = new GoogleDrive(null, theRefreshToken);

            JToken jsonObj = drive.GetAbout(null, ref error);
            if (jsonObj == null) {
                return null;
            }
            string acct = jsonObj["user"]["emailAddress"].Value<string>();

            string uriPathPrefix = theUseAppdataFolder ? "/appdata" : "";
            string path = uriPathPrefix + "/Selrinor Backup Data/README.TXT";

            // Each call gets a new random upload-set ID, and the cache tied to it is destroyed in
            // the finally block.
            string uploadSetID = Strings.StringWithRandomUUID();

            RemoteFS fs = new RemoteFS(new GoogleDriveItemFS(acct, theRefreshToken), uploadSetID);

            try {
                var item = fs.GetItemAtPath(path, null, ref error);
                if (item == null) {
                    // Only a not-found result leads to writing the file. Any other lookup error
                    // aborts with that error, and an existing README is left untouched.
                    if (error.Code != FErrorCode.ItemNotFound) {
                        return null;
                    }
                    string contents = "Please do not modify this folder or any of the files or folders within it or your Selrinor backups may become unreadable.\nIf you have questions, please email support@vendor.example.\n";
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(contents))) {
                        if (fs.CreateFileAtomically(ms, 0, ms.Length, path, null, null, ref error) == null) {
                            return null;
                        }
                    }
                }

                // EscapeDataString turns an @ in the account name into %40, so the only bare @ is
                // the one that separates the user info from the host. The URI path spells the
                // folder name with + in place of spaces, while the README path uses real spaces.
                return new Uri("googledrive://" + Uri.EscapeDataString(acct) + "@www.googleapis.com" + uriPathPrefix + "/Selrinor+Backup+Data");
            } finally {
                FError faError = null;
                if (!fs.DestroyCache(ref faError)) {
                    log.Error("failed to clear cache for temp target: " + faError.Description);
                }
            }
        }

        /// <summary>
        /// First drops the credentials the chosen mode does not use. Key mode clears the password
        /// and turns an empty passphrase into null, and password mode clears the key path and the
        /// passphrase. These cleaned values are used both for the login and for the item file
        /// system.
        /// </summary>
        public Uri VerifySFTPTarget(string theHostname,
                                    int thePort,
                                    string theUsername,
                                    bool theUsePrivateKey,
                                    string thePassword,
                                    string thePrivateKeyPath,
                                    string thePassphrase,
                                    string theInitialPath,
                                    ref FError error) {
            if (theUsePrivateKey) {
                thePassword = null;
                if (thePassphrase != null && thePassphrase.Length == 0) {
                    thePassphrase = null;
                }
            } else {
                thePrivateKeyPath = null;
                thePassphrase = null;
            }

            string path = theInitialPath;
            // An initial path that starts with "/" is used as it is. Otherwise it is resolved
            // against the server's working directory after logging in. With a working directory of
            // "/home/u" and "backups", the path becomes "/home/u/backups". With a working
            // directory of "/" and an initial path of "x", it becomes "/x". With a working
            // directory of "/" and a null or empty initial path, it becomes "", which is the URI
            // root.
            if (theInitialPath == null || !theInitialPath.StartsWith("/")) {
                var sftpServer = SFTPServerFactory.SharedFactory.GetSFTPServer(theHostname, thePort, theUsername, thePassword, thePrivateKeyPath, thePassphrase, ref error);
                if (sftpServer == null) {
                    return null;
                }
                // The server connection is disposed once the working directory has been read,
                // before the URI is built.
                using (sftpServer) {
                    string cwd = sftpServer.GetWorkingDirectory(ref error);
                    if (cwd == null) {
                        return null;
                    }
                    if (cwd.Equals("/")) {
                        cwd = "";
                    }
                    path = cwd;
                    if (theInitialPath != null && theInitialPath.Length > 0) {
                        path = path + "/" + theInitialPath;
                    }
                }
            }
            Uri uri = null;
            try {
                // The user name is escaped, but the host, port and path are inserted as they are.
                // If the result is a string Uri rejects, the exception message becomes an error
                // with code -1.
                uri = new Uri("sftp://" + Uri.EscapeDataString(theUsername) + "@" + theHostname + ":" + thePort + path);
            } catch (Exception e) {
                error = new FError("TargetVerifierErrorDomain", -1, e.Message);
                return null;
            }

            var fs = new RemoteFS(new SFTPItemFS(uri, thePassword, thePrivateKeyPath, thePassphrase), Strings.StringWithRandomUUID());
            try {
                FError faError = null;
                string readmeTxt = Strings.GetStringByAppendingPathComponent(path, "README.TXT");
                var item = fs.GetItemAtPath(readmeTxt, null, ref faError);
                // The lookup reports into faError, and that error is copied to the caller's error
                // only for failures other than not-found.
                if (item == null) {
                    if (faError.Code != FErrorCode.ItemNotFound) {
                        error = faError;
                        return null;
                    }
                    string contents = "Please do not modify this folder or any of the files or folders within it or your Selrinor backups may become unreadable.\nIf you have questions, please email support@vendor.example.\n";
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(contents))) {
                        if (fs.CreateFileAtomically(ms, 0, ms.Length, readmeTxt, null, null, ref error) == null) {
                            return null;
                        }
                    }
                }

            } finally {
                FError faError = null;
                if (!fs.DestroyCache(ref faError)) {
                    log.Error("failed to clear cache for temp target: " + faError.Description);
                }
            }

            // The URI is returned only after README.TXT was found or written.
            return uri;
        }

        public Uri VerifyLocalTarget(string thePath, ref FError error) {
            // The item file system is rooted at "<path>/temp", while the README is addressed by
            // the full path "<path>/README.TXT".
            var fs = new LocalItemFS(thePath + "/temp");
            if (fs == null) {
                return null;
            }
            var readmeTxt = thePath + "/README.TXT";
            var rfs = new RemoteFS(fs, Strings.StringWithRandomUUID());
            try {
                FError faError = null;
                var item = rfs.GetItemAtPath(readmeTxt, null, ref faError);
                if (item == null) {
                    if (faError.Code != FErrorCode.ItemNotFound) {
                        error = faError;
                        return null;
                    }
                    string contents = "Please do not modify this folder or any of the files or folders within it or your Selrinor backups may become unreadable.\nIf you have questions, please email support@vendor.example.\n";
                    using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(contents))) {
                        if (rfs.CreateFileAtomically(ms, 0, ms.Length, readmeTxt, null, null, ref error) == null) {
                            return null;
                        }
                    }
                }
            } finally {
                FError faError = null;
                if (!rfs.DestroyCache(ref faError)) {
                    log.Error("failed to clear cache for temp target: " + faError.Description);
                }
            }

            string urlstr = "file://" + Uri.EscapeUriString(thePath);
            if (thePath.StartsWith("//")) {
                urlstr = "file:" + thePath;
            }
            return new Uri(urlstr);
        }
        /// <summary>
        /// GetAbout checks the token before anything is written. isSharePoint picks the URI scheme,
        /// and the same service object serves as the RemoteFS backend.
        /// </summary>
        public Uri VerifyMSGraphTarget(string theRefreshToken, bool isSharePoint, ref FError error) {
            var ms = new MSGraph(theRefreshToken, isSharePoint);
            JToken jsonObj = ms.GetAbout(null, ref error);
            if (jsonObj == null) {
                return null;
            }

            // Ensure readme.txt exists.
            var readmeTxt = "/Selrinor Backup Data/README.TXT";
            var rfs = new RemoteFS(ms, Strings.StringWithRandomUUID());
            try {
                FError faError = null;
                if (rfs.GetItemAtPath(readmeTxt, null, ref faError) == null) {
                    if (faError.Code != FErrorCode.ItemNotFound) {
                        error = faError;
                        return null;
                    }
                    var contents = "Please do not modify this folder or any of the files or folders within it or your Selrinor backups may become unreadable.\nIf you have questions, please email support@vendor.example.\n";
                    using (var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(contents))) {
                        if (rfs.CreateFileAtomically(inputStream, 0, inputStream.Length, readmeTxt, null, null, ref error) == null) {
                            return null;
                        }
                    }
                }
            } finally {
                FError faError = null;
                if (!rfs.DestroyCache(ref faError)) {
                    log.Error("failed to clear cache for temp target: " + faError.Description);
                }
            }

            // Uses userPrincipalName and falls back to name. An exception while reading either is
            // only logged, and an empty result becomes "unknown", so a missing name never makes
            // the method fail.
            string email = null;
            try {
                email = jsonObj["userPrincipalName"].Value<string>();
                if (email == null) {
                    email = jsonObj["name"].Value<string>();
                }
            } catch (Exception e) {
                log.Error("failed to read email address: " + e.Message);
            }
            if (email == null) {
                log.Warn("no email address found for Microsoft account");
                email = "unknown";
            }

            return new Uri((isSharePoint ? "sharepoint" : "onedrive") + "://" + Uri.EscapeDataString(email) + "@graph.microsoft.com/Selrinor+Backup+Data");
        }

        /// <summary>
        /// The account email lookup doubles as the check of the refresh token. A null email ends
        /// the method with the error that lookup set.
        /// </summary>
        public Uri VerifyDropboxTarget(string theRefreshToken, ref FError error) {
            var db = new Dropbox(theRefreshToken);
            string acct = db.GetAccountEmailAddress(null, ref error);
            if (acct == null) {
                return null;
            }

            // Ensure readme.txt exists.
            var readmeTxt = "/Selrinor Backup Data/README.TXT";
            var rfs = new RemoteFS(db, Strings.StringWithRandomUUID());
            try {
                FError faError = null;
                if (rfs.GetItemAtPath(readmeTxt, null, ref faError) == null) {
                    if (faError.Code != FErrorCode.ItemNotFound) {
                        error = faError;
                        return null;
                    }
                    var contents = "Please do not modify this folder or any of the files or folders within it or your Selrinor backups may become unreadable.\nIf you have questions, please email support@vendor.example.\n";
                    using (var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(contents))) {
                        if (rfs.CreateFileAtomically(inputStream, 0, inputStream.Length, readmeTxt, null, null, ref error) == null) {
                            return null;
                        }
                    }
                }
            } finally {
                FError faError = null;
                if (!rfs.DestroyCache(ref faError)) {
                    log.Error("failed to clear cache for temp target: " + faError.Description);
                }
            }

            // Here the folder name is escaped with EscapeDataString, so its spaces become %20 and
            // not +.
            return new Uri("dropbox://" + Uri.EscapeDataString(acct) + "@dropbox.com/" + Uri.EscapeDataString("Selrinor Backup Data"));
        }

        /// <summary>
        /// The check is only a bucket listing with the key pair; no README is written. The listing
        /// result, or null, is passed straight back.
        /// </summary>
        public List<B2Bucket> VerifyB2Target(string theKeyId, string theKey, ref FError error) {
            var b2 = new B2(theKeyId, theKey);
            return b2.GetBuckets(null, ref error);
        }
        public Uri VerifyAmazonDriveTarget(string theRefreshToken, ref FError error) {

            // Get email.
            var threadStateDescription = Strings.StringWithRandomUUID();
            var ad = AmazonDriveFactory.SharedFactory.GetAmazonDrive(threadStateDescription, theRefreshToken);
            JToken jsonObj = ad.GetAbout(null, ref error);
            if (jsonObj == null) {
                return null;
            }
            string email = null;
            try {
                email = jsonObj["email"].Value<string>();
            } catch (Exception ex) {
                log.Error(ex.ToString());
            }
            // Unlike the Microsoft Graph verifier, a missing email is treated as a failure here,
            // with code -1.
            if (email == null) {
                error = new FError("TargetVerifierErrorDomain", -1, "email not found in user profile");
                return null;
            }

            // Ensure target readme.txt exists.
            var uploadSetID = Strings.StringWithRandomUUID();
            var rfs = new RemoteFS(ad, uploadSetID);
            try {
                var readmeTxt = "/Selrinor Backup Data/README.TXT";
                FError faError = null;
                if (rfs.GetItemAtPath(readmeTxt, null, ref faError) == null) {
                    if (faError.Code != FErrorCode.ItemNotFound) {
                        error = faError;
                        return null;
                    }
                    var contents = "Please do not modify this folder or any of the files or folders within it or your Selrinor backups may become unreadable.\nIf you have questions, please email support@vendor.example.\n";
                    using (var inputStream = new MemoryStream(Encoding.UTF8.GetBytes(contents))) {
                        if (rfs.CreateFileAtomically(inputStream, 0, inputStream.Length, readmeTxt, null, null, ref error) == null) {
                            return null;
                        }
                    }
                }
            } finally {
                FError faError = null;
                if (!rfs.DestroyCache(ref faError)) {
                    log.Error("failed to clear cache for temp target: " + faError.Description);
                }
            }

            return new Uri("amazondrive://" + Uri.EscapeDataString(email) + "@drive.amazonaws.com/" + Uri.EscapeDataString("Selrinor Backup Data"));
        }

        /// <summary>
        /// As with the other bucket-style services, success is simply a bucket listing that works
        /// with these credentials.
        /// </summary>
        public List<GCSBucket> VerifyGoogleCloudStorageTarget(string theEmailAddress, string theProjectNumber, string theRefreshToken, ref FError error) {
            var gcs = new GoogleCloudStorage(theEmailAddress, theProjectNumber, theRefreshToken);
            return gcs.GetBuckets(null, ref error);
        }

        public List<string> VerifyWasabiTarget(string theAccessKey, string theSecretKey, ref FError error) {
            // Always uses the US East 1 endpoint and region name with the AWS4 signer, whatever
            // region the account's buckets are in.
            var endpoint = WasabiRegion.USEast1.GetS3Endpoint();
            var s3service = new S3Service(S3AuthorizationProviderFactory.GetProvider(endpoint, theAccessKey, theSecretKey, Constants.kSignerTypeAWS4, WasabiRegion.USEast1.RegionName), endpoint);

            List<string> retval = null;
            retval = s3service.GetBucketNames(null, ref error);
            if (retval == null) {
                return null;
            }
            return retval;
        }

        public List<string> VerifyS3Target(Uri theEndpoint, string theS3BucketName, string theAccessKey, string theSecretKey, int requestSignatureVersion, ref FError error) {
            // Endpoints that are not recognized as an AWS region fall back to the US East 1 region
            // name for signing.
            AWSRegion region = AWSRegion.GetAWSRegionWithS3Endpoint(theEndpoint);
            if (region == null) {
                region = AWSRegion.USEast1;
            }

            var s3service = new S3Service(S3AuthorizationProviderFactory.GetProvider(theEndpoint, theAccessKey, theSecretKey, requestSignatureVersion, region.RegionName), theEndpoint);
            List<string> buckets = null;
            // When a bucket name is given, listing "/<bucket>" both confirms access and makes up
            // the whole answer, a one-element list. Otherwise every bucket name the credentials
            // can see is listed.
            if (theS3BucketName != null && theS3BucketName.Length > 0) {
                bool isDir = false;
                if (s3service.GetItemsByName(null, "/" + theS3BucketName, null, ref isDir, ref error) == null) {
                    return null;
                }
                buckets = new List<string>();
                buckets.Add(theS3BucketName);
            } else {
                buckets = s3service.GetBucketNames(null, ref error);
                if (buckets == null) {
                    string amazonCode = error.UserInfo.GetString("AmazonCode");
                    // A failed listing returns null when the endpoint is not a known AWS region,
                    // or when the Amazon code shows bad credentials (SignatureDoesNotMatch or
                    // InvalidAccessKeyId). Any other failure on an AWS endpoint gives an empty
                    // list and leaves error set.
                    if (AWSRegion.GetAWSRegionWithS3Endpoint(theEndpoint) == null || (amazonCode != null && (amazonCode.Equals("SignatureDoesNotMatch") || amazonCode.Equals("InvalidAccessKeyId")))) {
                        return null;
                    } else {
                        buckets = new List<string>();
                    }
                }
            }

            return buckets;
        }

        /// <summary>
        /// The return value only says whether the bucket could be listed, and the answer comes back
        /// in isSelrinorBucket. Every top-level entry must be an upper-case UUID, "glacier" or
        /// "app_version_history.txt". An empty bucket counts as a match. Entries such as
        /// "0A1B2C3D-0000-0000-0000-000000000000" and "glacier" give true, while adding "photos",
        /// or writing a UUID in lower-case hex, gives false.
        /// </summary>
        public bool IsSelrinorBucket(ref bool isSelrinorBucket, Uri endpoint, string accessKey, string secretKey, int requestSignatureVersion, string chosenS3BucketName, ref FError error) {
            isSelrinorBucket = false;
            AWSRegion region = AWSRegion.GetAWSRegionWithS3Endpoint(endpoint);
            if (region == null) {
                region = AWSRegion.USEast1;
            }
            var s3service = new S3Service(S3AuthorizationProviderFactory.GetProvider(endpoint, accessKey, secretKey, requestSignatureVersion, region.RegionName), endpoint);
            bool isDir = false;
            var contents = s3service.GetItemsByName(null, "/" + chosenS3BucketName, null, ref isDir, ref error);
            if (contents == null) {
                return false;
            }
            isSelrinorBucket = true;
            foreach (var child in contents.Values) {
                var uuidRegex = "^[A-F0-9]{8}-[A-F0-9]{4}-[A-F0-9]{4}-[A-F0-9]{4}-[A-F0-9]{12}$";
                if (!Regex.IsMatch(child.Name, uuidRegex) && !child.Name.Equals("glacier") && !child.Name.Equals("app_version_history.txt")) {
                    isSelrinorBucket = false;
                    break;
                }
            }
            return true;
        }

        /// <summary>
        /// Works the same way as IsSelrinorBucket, except that "glacier" is not an allowed entry
        /// name here.
        /// </summary>
        public bool IsB2SelrinorBucket(ref bool isSelrinorBucket, string theKeyId, string theKey, string theB2BucketName, ref FError error) {
            // Starts false so that a failed listing never leaves the caller with a stale true.
            isSelrinorBucket = false;

            var b2 = new B2(theKeyId, theKey);
            var contents = b2.GetItemsByName("/" + theB2BucketName, null, ref error);
            if (contents == null) {
                return false;
            }
            isSelrinorBucket = true;
            foreach (var child in contents.Values) {
                var uuidRegex = "^[A-F0-9]{8}-[A-F0-9]{4}-[A-F0-9]{4}-[A-F0-9]{4}-[A-F0-9]{12}$";
                if (!Regex.IsMatch(child.Name, uuidRegex) && !child.Name.Equals("app_version_history.txt")) {
                    isSelrinorBucket = false;
                    break;
                }
            }
            return true;
        }

        #endregion
    }

}
