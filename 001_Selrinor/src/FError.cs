/*
 * Represents an error as a domain string, an integer code, a description and a UserInfo
 * dictionary, and holds the numeric code constants used across the program. Instances come from
 * the public constructors, from a binary stream in the layout ToArray writes, or from a JSON
 * object in the shape ToJSON produces; the private constructor plus an Init method serve the two
 * factories. The constructors keep the description both in its own field and under
 * NSLocalizedDescription in the UserInfo, which is where the JSON path reads it back.
 * IsTransientError sorts errors into transient or not by domain and code.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;
using System.Reflection;

using log4net;

using Newtonsoft.Json.Linq;

namespace Selrinor
{
    public class FError
    {
        public const Int32 ERROR_NOT_FOUND = -2;
        public const Int32 ERROR_INVALID_OBJECT_VERSION = -3;
        public const Int32 ERROR_EOF = -4;
        public const Int32 ERROR_NOT_LICENSED = -5;
        public const Int32 ERROR_BUCKET_CONFIGURATION_CHANGED = -6;
        public const Int32 ERROR_ABORT_REQUESTED = -7;
        /// <summary>
        /// Aliases share the value of the constant they name, so FILE_NOT_FOUND and ERROR_NOT_FOUND
        /// are both -2 and compare equal in any code check.
        /// </summary>
        public const Int32 FILE_NOT_FOUND = ERROR_NOT_FOUND;
        public const Int32 USER_ABORTED = ERROR_ABORT_REQUESTED;
        public const Int32 ERROR_COULD_NOT_CONNECT_TO_AGENT = -9;
        public const Int32 ERROR_AGENT_COMMUNICATION = -10;
        public const Int32 ERROR_TIMEOUT = -11;
        public const Int32 ERROR_ACCESS_DENIED = -12;
        public const Int32 ERROR_MISSING_REQUIRED_OBJECT = -13;
        public const Int32 ERROR_PAUSE_REQUESTED = -14;
        public const Int32 ERROR_HELPER_CRASHED = -15;
        public const Int32 ERROR_TEMPORARY_REDIRECT = -16;
        public const Int32 ERROR_RRS_NOT_FOUND = -17;
        public const Int32 ERROR_INVALID_FILE = -18;
        public const Int32 ERROR_DELAYS_IN_S3_EVENTUAL_CONSISTENCY = -19;
        public const Int32 ERROR_INVALID_COMMIT_HEADER = -20;
        public const Int32 ERROR_GLACIER_VAULT_INVENTORY_NOT_UP_TO_DATE = -21;
        public const Int32 ERROR_INVALID_PLIST_XML = -23;
        public const Int32 ERROR_NOT_DOWNLOADABLE = -24;
        public const Int32 ERROR_MISSING_SECRET = -25;
        public const Int32 ERROR_ACCESS_REVOKED = -26;
        public const Int32 ERROR_MULTIPLE_ERRORS = -27;
        public const Int32 ERROR_ABSURD_STRING_LENGTH = -28;
        public const Int32 ERROR_INVALID_PACK_INDEX_ENTRY = -29;
        public const Int32 ERROR_WRONG_HOST_FINGERPRINT = -30;
        public const Int32 ERROR_CACHE_NOT_LOADED = -31;
        public const Int32 ERROR_ITEM_EXISTS = -32;
        public const Int32 ERROR_MISSING_PACK_INDEX = -33;
        public const Int32 ERROR_FILE_IS_DIRECTORY = -34;
        public const Int32 ERROR_VOLUME_NOT_MOUNTED = -35;
        public const Int32 ERROR_UNEXPECTED_CHUNK_BLOB_KEY = -36;
        public const Int32 ERROR_SFTP_SERVER_UNAVAILABLE = -37;
        public const Int32 ERROR_NEXT_TOKEN_IS_EXPIRED = -38;
        public const Int32 ERROR_B2_STORAGE_CAP_EXCEEDED = -39;
        public const Int32 ERROR_KEYSET_DECRYPT_FAILED = -40;
        public const Int32 ERROR_EMAIL_VERIFICATION_REQUIRED = -41;
        public const Int32 ERROR_KEYSET_NOT_FOUND = -42;
        public const Int32 ERROR_MS_GRAPH_STORAGE_CAP_EXCEEDED = -43;
        public const Int32 ERROR_TRIAL_EXPIRED = -44;
        public const Int32 ERROR_ONGOING_GLACIER_RESTORE = -45;
        public const Int32 ERROR_INVALID_PASSWORD = -46;
        public const Int32 ERROR_CORRUPT_BLOB = -47;
        public const Int32 ERROR_NOT_SUPPORTED = -48;
        public const Int32 ERROR_VSS_SNAPSHOT_IN_PROGRESS = -49;
        public const Int32 ERROR_BACKUP_SET_DB_INSERT = -50;
        public const Int32 ERROR_NOT_PROCESSED_YET = -51;
        public const Int32 ERROR_APP_PASSWORD_REQUIRED = -56;
        /// <summary>
        /// S3 service codes sit in their own range below -51000.
        /// </summary>
        public const Int32 S3SERVICE_ERROR_UNEXPECTED_RESPONSE = -51001;
        public const Int32 S3SERVICE_AMAZON_ERROR = -51002;
        public const Int32 S3SERVICE_INVALID_PARAMETERS = -51003;
        public const Int32 ERROR_WINDOWS_FILE_IN_USE = -130;
        public const Int32 ERROR_WINDOWS_FILE_NEWER_THAN_VSS_SNAPSHOT = -131;
        public const Int32 ERROR_INCOMPLETE_HTTP_RESPONSE = -135;
        public const Int32 ERROR_CONNECTION = -138;
        public const Int32 ATTEMPTED_TO_WRITE_NULLS = -139;
        public const Int32 ERROR_UPDATE_NOT_INCLUDED_IN_LICENSE = -140;
        public const Int32 ERROR_REMOTE_ACCESS_DISABLED = -52;
        // The agent's version is not covered by the license: shown as the update-not-included alert.
        public const Int32 ERROR_BACKUP_LICENSE_MISMATCH = ERROR_UPDATE_NOT_INCLUDED_IN_LICENSE;
        /// <summary>
        /// Another name for ERROR_CONNECTION (-138); IsTransientError treats that code as transient
        /// only in the SFTP server and UNC volume domains.
        /// </summary>
        public const Int32 ERROR_AGENT_CONNECTION_ERROR = ERROR_CONNECTION;
        public const Int32 ERROR_UPLOADED_FILE_CHECKSUM_DOES_NOT_MATCH = -141;


        /// <summary>
        /// Within this class, used only by IsTransientError to log errors it classifies as not
        /// transient.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private string _domain;
        private Int32 _code;
        private string _description;
        /// <summary>
        /// Unset only on an instance whose Init has not yet run; the public constructors assign it.
        /// </summary>
        private UserInfo _userInfo;

        /// <summary>
        /// Returns null when any read fails; the error reference is passed on to each reader.
        /// </summary>
        public static FError NewFError(Stream stream, ref FError error)
        {
            return new FError().Init(stream, ref error);
        }

        public static FError NewFError(JObject theJSON)
        {
            return new FError().Init(theJSON);
        }

        /// <summary>
        /// Leaves every field unset; only the factories use it, and each follows it with an Init
        /// call.
        /// </summary>
        FError()
        {
        }

        /// <summary>
        /// Reads in the order ToArray writes: domain, code as UInt32, description, then the
        /// UserInfo block, and the &amp;&amp; chain stops at the first failed read. The code is
        /// cast back to signed in the default unchecked context, so -2, written as 4294967294,
        /// reads back as -2.
        /// </summary>
        FError Init(Stream stream, ref FError error)
        {
            UInt32 code = 0;
            if (!(StringIO.Read(ref _domain, stream, ref error)
                  && IntegerIO.ReadUInt32(ref code, stream, ref error)
                  && StringIO.Read(ref _description, stream, ref error)))
            {
                return null;
            }
            _code = (Int32)code;
            // UserInfo.NewUserInfo returns null on a failed read, which fails the whole FError.
            _userInfo = UserInfo.NewUserInfo(stream, ref error);
            if (this.UserInfo == null)
            {
                return null;
            }

            return this;
        }

        /// <summary>
        /// Expects domain, code and an object-valued userInfo. The description is taken from the
        /// NSLocalizedDescription entry and is null when that entry is missing or is not a string.
        /// </summary>
        FError Init(JObject theJSON)
        {
            _domain = theJSON["domain"].Value<string>();
            _code = theJSON["code"].Value<Int32>();
            _userInfo = UserInfo.NewUserInfo(theJSON["userInfo"] as JObject);
            _description = _userInfo.GetString("NSLocalizedDescription");

            return this;
        }

        public FError(string theDomain, Int32 theCode, string theDescription)
        {
            _domain = theDomain;
            _code = theCode;
            _description = theDescription;
            _userInfo = new UserInfo();
            _userInfo.Put("NSLocalizedDescription", theDescription);
        }

        /// <summary>
        /// The passed UserInfo is stored by reference and its NSLocalizedDescription is
        /// overwritten, so the caller's object changes too; a null UserInfo throws here.
        /// </summary>
        public FError(string theDomain, Int32 theCode, string theDescription, UserInfo theUserInfo)
        {
            _domain = theDomain;
            _code = theCode;
            _description = theDescription;
            _userInfo = theUserInfo;
            _userInfo.Put("NSLocalizedDescription", theDescription);
        }

        /// <summary>
        /// The copy shares this error's UserInfo, so the new text also replaces
        /// NSLocalizedDescription as seen by this error, while this error's Description field keeps
        /// its old text.
        /// </summary>
        public FError ErrorWithModifiedDescription(string theDescription)
        {
            return new FError(_domain, _code, theDescription, _userInfo);
        }

        /// <summary>
        /// Empties the UserInfo in place instead of replacing it, which also empties it for any
        /// error that shares it through ErrorWithModifiedDescription.
        /// </summary>
        public void Clear()
        {
            _domain = null;
            _code = 0;
            _description = null;
            _userInfo.Clear();
        }

        /// <summary>
        /// Leaves UserInfo untouched, so NSLocalizedDescription can differ from Description
        /// afterwards. ToJSON carries only the UserInfo copy, while ToArray and ToString use the
        /// field.
        /// </summary>
        public void SetError(string theDomain, Int32 theCode, string theDescription)
        {
            _domain = theDomain;
            _code = theCode;
            _description = theDescription;
        }


        public string Domain
        {
            get
            {
                return _domain;
            }
        }

        public Int32 Code
        {
            get
            {
                return _code;
            }
        }

        public string Description
        {
            get
            {
                return _description;
            }

            set
            {
                _description = value;
            }
        }

        public UserInfo UserInfo
        {
            get
            {
                return _userInfo;
            }
        }

        /// <summary>
        /// Returns true at the first branch whose domain and code match. ERROR_TIMEOUT counts in
        /// any domain, the HTTP connection and streams domains count whatever the code, and the
        /// PCloud domain counts codes 4000 to 5999. Several Google Drive access-denied errors are
        /// transient only when the lowercased description contains a given phrase. For example, a
        /// Dropbox-domain 503 returns true, while a Dropbox-domain 404 reaches the debug log and
        /// returns false. A null Domain throws at the first Equals call.
        /// </summary>
        public Boolean IsTransientError()
        {
            if (Domain.Equals(HTTPConnection.GetErrorDomain()))
            {
                return true;
            }
            else if (Domain.Equals("StreamsErrorDomain"))
            {
                return true;
            }
            else if (Domain.Equals(S3ServiceConstants.ErrorDomain) && Code == FError.S3SERVICE_AMAZON_ERROR)
            {
                return true;
            }
            else if (Domain.Equals(S3ServiceConstants.ErrorDomain) && Code == 503)
            {
                return true;
            }
            else if (Domain.Equals(S3ServiceConstants.ErrorDomain) && Code == 408)
            {
                return true;
            }
            else if (Domain.Equals(GoogleDriveConstants.ErrorDomain) && Code >= 500 && Code <= 599)
            {
                return true;
            }
            else if (Domain.Equals(GoogleDriveConstants.ErrorDomain) && Code == 408)
            {
                return true;
            }
            else if (Domain.Equals(GoogleDriveConstants.ErrorDomain) && Code == FError.ERROR_ACCESS_DENIED && _description != null && _description.ToLower().Contains("rate limit exceeded"))
            {
                return true;
            }
            else if (Domain.Equals(GoogleDriveConstants.ErrorDomain) && Code == FError.ERROR_ACCESS_DENIED && _description != null && _description.ToLower().Contains("quota exceeded for quota metric 'queries' and limit 'queries per minute' of service 'drive.googleapis.com'"))
            {
                return true;
            }
            else if (Domain.Equals(GoogleDriveConstants.ErrorDomain) && Code == FError.ERROR_ACCESS_DENIED && _description != null && _description.ToLower().Contains("download quota for this file has been exceeded"))
            {
                return true;
            }
            else if (Domain.Equals(B2Constants.ErrorDomain) && Code == 408)
            {
                return true;
            }
            else if (Domain.Equals(B2Constants.ErrorDomain) && Code == 429)
            {
                return true;
            }
            else if (Domain.Equals(ArqPremiumStorageConstants.ErrorDomain) && Code == 429)
            {
                return true;
            }
            else if (Domain.Equals(ArqPremiumStorageConstants.ErrorDomain) && Code == 502)
            {
                return true;
            }
            else if (Domain.Equals(ArqPremiumStorageConstants.ErrorDomain) && Code == 504)
            {
                return true;
            }
            else if (Domain.Equals(ArqPremiumStorageConstants.ErrorDomain) && Code == 500)
            {
                return true;
            }
            else if (Domain.Equals(B2Constants.ErrorDomain) && Code >= 500 && Code <= 599)
            {
                return true;
            }
            else if (Domain.Equals(B2Constants.ErrorDomain) && Code == 408)
            {
                return true;
            }
            else if (Code == FError.ERROR_TIMEOUT)
            {
                return true;
            }
            else if (Domain.Equals(DropboxConstants.ErrorDomain) && Code >= 500 && Code <= 599)
            {
                return true;
            }
            else if (Domain.Equals(DropboxConstants.ErrorDomain) && Code == 408)
            {
                return true;
            }
            else if (Domain.Equals(DropboxConstants.ErrorDomain) && Code == 429)
            {
                return true;
            }
            else if (Domain.Equals(OneDriveConstants.ErrorDomain) && Code == 420)
            {
                return true;
            }
            else if (Domain.Equals(OneDriveConstants.ErrorDomain) && Code >= 500 && Code <= 599)
            {
                return true;
            }
            else if (Domain.Equals(MSGraphConstants.ErrorDomain) && Code == 420)
            {
                return true;
            }
            else if (Domain.Equals(MSGraphConstants.ErrorDomain) && Code == 429)
            {
                return true;
            }
            else if (Domain.Equals(MSGraphConstants.ErrorDomain) && Code == 408)
            {
                return true;
            }
            else if (Domain.Equals(MSGraphConstants.ErrorDomain) && Code >= 500 && Code <= 599)
            {
                return true;
            }
            else if (Domain.Equals(GoogleCloudStorageConstants.ErrorDomain) && Code == 408)
            {
                return true;
            }
            else if (Domain.Equals(GoogleCloudStorageConstants.ErrorDomain) && Code == 429)
            {
                return true;
            }
            else if (Domain.Equals(GoogleCloudStorageConstants.ErrorDomain) && Code == 500)
            {
                return true;
            }
            else if (Domain.Equals(GoogleCloudStorageConstants.ErrorDomain) && Code == 503)
            {
                return true;
            }
            else if (Domain.Equals(AmazonDriveConstants.ErrorDomain) && Code >= 500 && Code <= 599)
            {
                return true;
            }
            else if (Domain.Equals(AmazonDriveConstants.ErrorDomain) && Code == 429)
            {
                return true;
            }
            else if (Domain.Equals(AmazonDriveConstants.ErrorDomain) && Code == 408)
            {
                return true;
            }
            else if (Domain.Equals(AmazonDriveConstants.ErrorDomain) && Code == 504)
            {
                return true;
            }
            else if (Domain.Equals("PCloudRequestErrorDomain") && Code >= 4000 && Code <= 5999)
            {
                return true;
            }
            else if (Domain.Equals(SFTPServerConstants.ErrorDomain) && Code == ERROR_CONNECTION)
            {
                return true;
            }
            else if (Domain.Equals(UNCVolumeConstants.ErrorDomain) && Code == ERROR_CONNECTION)
            {
                return true;
            }

            // Reached only when no branch matched.
            log.Debug("not a transient error " + Domain + " " + (Int32)Code + " " + Description);
            return false;
        }

        /// <summary>
        /// Always false, whatever the domain or code.
        /// </summary>
        public Boolean IsConnectionResetError()
        {
            return false;
        }

        /// <summary>
        /// Checks only the code, not the domain: true for 401 with a b2Code entry of bad_auth_token
        /// or expired_auth_token. If b2Code holds a non-string, GetString returns null and the
        /// Equals call throws.
        /// </summary>
        public Boolean IsB2AuthTokenError()
        {
            if (Code == 401 && this.UserInfo.ContainsKey("b2Code"))
            {
                string b2Code = this.UserInfo.GetString("b2Code");
                if (b2Code.Equals("bad_auth_token") || b2Code.Equals("expired_auth_token"))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Two null domains count as equal; otherwise both domains must be non-null and equal by
        /// ordinal string comparison, and the codes must match. For example, a null domain with
        /// code 5 matches (null, 5) but not ("x", 5).
        /// </summary>
        public  Boolean IsErrorWithDomainAndCode(string theDomain, Int32 theCode)
        {
            if (_domain == null)
            {
                if (theDomain != null)
                {
                    return false;
                }
            }
            else if (theDomain == null || _domain != theDomain)
            {
                return false;
            }
            if (_code != theCode)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the layout that Init(Stream) reads. UserInfo.WriteToStream accepts only int and
        /// string values, so an error built from JSON, whose numbers are stored as long, double or
        /// float, can throw here.
        /// </summary>
        public byte[] ToArray()
        {
            using (MemoryStream stream = new MemoryStream())
            {
                StringIO.Write(_domain, stream);
                IntegerIO.WriteUInt32((UInt32)_code, stream);
                StringIO.Write(_description, stream);
                _userInfo.WriteToStream(stream);
                return stream.ToArray();
            }
        }

        /// <summary>
        /// UserInfo entries follow the description, so NSLocalizedDescription usually appears a
        /// second time.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("<FError: domain=" + _domain + "; code=" + _code.ToString() + "; description=" + _description);

            foreach (string key in _userInfo.Values.Keys)
            {
                sb.Append(", " + key + "=");
                sb.Append(_userInfo.Values[key]);
            }
            sb.Append(">");

            return sb.ToString();
        }

        /// <summary>
        /// The userInfo entry is the UserInfo's live dictionary, not a copy. No description key is
        /// written; Init(JObject) recovers it from NSLocalizedDescription inside userInfo.
        /// </summary>
        public Dictionary<string, object> ToJSON()
        {
            return new Dictionary<string, object>
            {
                {"domain", Domain},
                {"code", Code},
                {"userInfo", this.UserInfo.ToJSON()}
            };
        }
    }
}
