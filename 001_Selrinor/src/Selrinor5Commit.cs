/*
 * Reads a commit record from its versioned binary form, and converts commits to and from a
 * JSON-style dictionary. New checks a fixed-size version header and then reads the fields in
 * stream order. It skips or defaults any field the header's version lacks, and passes the results
 * to the field constructor. Every failed read ends parsing with null and the FError passed by
 * reference. The JSON constructor and ToJSON use matching keys, and a second constructor copies an
 * existing commit with a different parent key. The class exposes only getters, but the list and
 * byte array it holds are shared by reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Reflection;
using log4net;
using System.Web;
using System.Text;
using Newtonsoft.Json.Linq;
using BlobKeyCompressionType = Selrinor.BlobKey.BlobKeyCompressionType;
using Selrinor5StorageType = Selrinor.Bucket.StorageType;

namespace Selrinor {
    public class Selrinor5Commit {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Newest binary layout that New accepts; any higher header number is rejected. The field
        /// constructor stamps this value on every commit it builds, so a commit parsed from a
        /// version-3 header still reports 12.
        /// </summary>
        private static readonly int CURRENT_COMMIT_VERSION = 12;

        private int _commitVersion;
        private string _author;
        private string _comment;
        private BlobKey _parentCommitBlobKey;
        private BlobKey _treeBlobKey;
        private string _location;
        private string _computer;
        private DateTime _creationDateUtc;
        private List<CommitFailedFile> _commitFailedFiles;
        private bool _hasMissingNodes;
        private bool _isComplete;
        private byte[] _bucketXMLData;
        private string _selrinorVersion;

        /// <summary>
        /// The stream must be positioned at the start of the header. The version gates below follow
        /// stream order, not ascending version: for example, the version-9 completeness flag comes
        /// before the version-5 bucket XML.
        /// </summary>
        public static Selrinor5Commit New(MemoryStream theStream, ref FError error) {
            // The header is exactly 10 bytes, 'CommitV' plus three digits; for example,
            // 'CommitV012' gives version 12, and any other shape fails the regex below.
            byte[] headerData = Streams.ReadExactly(theStream, 10, ref error);
            if (headerData == null) {
                return null;
            }
            string header = Encoding.UTF8.GetString(headerData);
            Match match = Regex.Match(header, @"^CommitV(\d+)$");
            if (!match.Success) {
                error = new FError(GetErrorDomain(), -1, "invalid commit header: " + header);
                return null;
            }
            // Leading zeros are accepted, so '007' parses to 7.
            uint theCommitVersion = uint.Parse(match.Groups[1].Value);
            // Only versions that are too new are rejected. There is no lower bound, so version 0
            // parses with every gated field at its default.
            if (theCommitVersion > CURRENT_COMMIT_VERSION) {
                error = new FError(GetErrorDomain(), -1, "invalid Commit version: " + theCommitVersion);
                return null;
            }

            string theAuthor = null;
            if (!StringIO.Read(ref theAuthor, theStream, ref error)) {
                return null;
            }

            string theComment = null;
            if (!StringIO.Read(ref theComment, theStream, ref error)) {
                return null;
            }

            // Parents are stored as a counted list: a uint64 count, then for each entry a SHA-1
            // string and, from version 4, a stretch flag.
            ulong theParentCommitListCount = 0;
            if (!IntegerIO.ReadUInt64(ref theParentCommitListCount, theStream, ref error)) {
                return null;
            }
            BlobKey theParentCommitBlobKey = null;
            for (ulong i = 0; i < theParentCommitListCount; i++) {
                string sha1 = null;
                if (!StringIO.Read(ref sha1, theStream, ref error)) {
                    return null;
                }
                bool isStretch = false;
                if (theCommitVersion >= 4) {
                    if (!BooleanIO.Read(ref isStretch, theStream, ref error)) {
                        return null;
                    }
                }
                // Entries after the first are still read in full, which keeps the stream aligned
                // with the fields that follow; only the first entry becomes the parent key.
                if (theParentCommitBlobKey != null) {
                    // Not supported in Selrinor5.
                    log.Error("IGNORING EXTRA PARENT COMMIT BLOB KEY!");
                    continue;
                }
                // Parent keys are always built as uncompressed S3 keys. With a zero count the loop
                // never runs and the commit has no parent key.
                theParentCommitBlobKey = BlobKey.newBlobKey(sha1, Selrinor5StorageType.S3, isStretch, BlobKeyCompressionType.BlobKeyCompressionNone, ref error);
                if (theParentCommitBlobKey == null) {
                    log.Error("failed to create parent commit BlobKey with sha1 " + sha1 + ": " + error?.ToString());
                    return null;
                }
            }

            // The tree key's compression depends on the version: below 8 it is none, from 8 to 10
            // a boolean means gzip or none, and from 11 on a raw uint32 is cast to the enum.
            string theTreeSHA1 = null;
            bool treeIsStretch = false;
            if (!StringIO.Read(ref theTreeSHA1, theStream, ref error)) {
                return null;
            }
            if (theCommitVersion >= 4) {
                if (!BooleanIO.Read(ref treeIsStretch, theStream, ref error)) {
                    return null;
                }
            }
            BlobKeyCompressionType treeBlobKeyCompressionType = BlobKeyCompressionType.BlobKeyCompressionNone;
            if (theCommitVersion >= 8 && theCommitVersion <= 10) {
                bool b = false;
                if (!BooleanIO.Read(ref b, theStream, ref error)) {
                    return null;
                }
                treeBlobKeyCompressionType = b ? BlobKeyCompressionType.BlobKeyCompressionGzip : BlobKeyCompressionType.BlobKeyCompressionNone;
            }
            else if (theCommitVersion >= 11) {
                uint ui32 = 0;
                if (!IntegerIO.ReadUInt32(ref ui32, theStream, ref error)) {
                    return null;
                }
                // The cast has no range check, so a number outside the enum's members still yields
                // an unnamed enum value.
                treeBlobKeyCompressionType = (BlobKeyCompressionType)ui32;
            }
            BlobKey theTreeBlobKey = BlobKey.newBlobKey(theTreeSHA1, Selrinor5StorageType.S3, treeIsStretch, treeBlobKeyCompressionType, ref error);
            if (theTreeBlobKey == null) {
                log.Debug("failed to create tree BlobKey with sha1 " + theTreeSHA1 + ": " + error?.ToString());
                return null;
            }

            string theLocation = null;
            if (!StringIO.Read(ref theLocation, theStream, ref error)) {
                return null;
            }
            // Any exception from the location match or the decoding is only logged, so a malformed
            // location does not stop parsing.
            try {
                match = Regex.Match(theLocation, @"^file://([^/]+)/");
                if (match.Success) {
                    // Computer name derived from location is not used in Selrinor5.
                    HttpUtility.UrlDecode(match.Groups[1].Value);
                }
            }
            catch (Exception e) {
                log.Error("failed to read Commit location: " + e.Message);
            }

            // Selrinor 4.x Commits had computer info after location, which Selrinor 5 doesn't have.
            if (theCommitVersion < 8) {
                // Both values are read only to move past their bytes, and are then dropped.
                string computer44xFromLocationString = null;
                bool normalized44xFromLocationString = false;
                if (!StringIO.Read(ref computer44xFromLocationString, theStream, ref error)) {
                    return null;
                }
                if (theCommitVersion >= 4) {
                    if (!BooleanIO.Read(ref normalized44xFromLocationString, theStream, ref error)) {
                        return null;
                    }
                }
            }

            DateTime? theCreationDate = null;
            if (!DateIO.Read(ref theCreationDate, theStream, ref error)) {
                return null;
            }

            // For versions below 3 this stays an empty list, not null, so CommitFailedFiles is
            // always non-null on a parsed commit.
            List<CommitFailedFile> theCommitFailedFiles = new List<CommitFailedFile>();
            if (theCommitVersion >= 3) {
                ulong theCommitFailedFileCount = 0;
                if (!IntegerIO.ReadUInt64(ref theCommitFailedFileCount, theStream, ref error)) {
                    return null;
                }
                for (ulong i = 0; i < theCommitFailedFileCount; i++) {
                    CommitFailedFile commitFailedFile = CommitFailedFile.NewCommitFailedFile(theStream, ref error);
                    if (commitFailedFile == null) {
                        return null;
                    }
                    theCommitFailedFiles.Add(commitFailedFile);
                }
            }

            // Defaults for older versions: no missing nodes before version 8, and complete before
            // version 9.
            bool theHasMissingNodes = false;
            if (theCommitVersion >= 8) {
                if (!BooleanIO.Read(ref theHasMissingNodes, theStream, ref error)) {
                    return null;
                }
            }
            bool theIsComplete = true;
            if (theCommitVersion >= 9) {
                if (!BooleanIO.Read(ref theIsComplete, theStream, ref error)) {
                    return null;
                }
            }
            // Bucket XML (from version 5) and the version string (from version 12) stay null when
            // their version gate is not met.
            byte[] theBucketXMLData = null;
            if (theCommitVersion >= 5) {
                if (!DataIO.Read(ref theBucketXMLData, theStream, ref error)) {
                    return null;
                }
            }

            string theSelrinorVersion = null;
            if (theCommitVersion >= 12) {
                if (!StringIO.Read(ref theSelrinorVersion, theStream, ref error)) {
                    return null;
                }
            }

            // theCreationDate.Value requires the read to have produced a date, because Value on a
            // null DateTime? throws InvalidOperationException. The parsed header version is not
            // kept, since this constructor sets CommitVersion to CURRENT_COMMIT_VERSION.
            return new Selrinor5Commit(theAuthor, theComment, theParentCommitBlobKey, theTreeBlobKey, theLocation, theCreationDate.Value, theCommitFailedFiles, theHasMissingNodes, theIsComplete, theBucketXMLData, theSelrinorVersion);
        }

        /// <summary>
        /// Domain string used in every FError this class creates.
        /// </summary>
        private static string GetErrorDomain() {
            return "Selrinor5CommitErrorDomain";
        }

        /// <summary>
        /// Copies another commit and swaps in a new parent key. _commitVersion stays 0 and
        /// _selrinorVersion stays null, since neither is copied here.
        /// </summary>
        public Selrinor5Commit(Selrinor5Commit theCommit, BlobKey theParentCommitBlobKey) {
            // Fields are copied through the source's getters. Reference-typed values (the tree
            // key, the failed-file list and the bucket XML array) are shared with the source, not
            // duplicated.
            _author = theCommit.Author;
            _comment = theCommit.Comment;
            _parentCommitBlobKey = theParentCommitBlobKey;
            _treeBlobKey = theCommit.TreeBlobKey;
            _location = theCommit.Location;
            _computer = theCommit.Computer;
            _creationDateUtc = theCommit.CreationDateUtc;
            _commitFailedFiles = theCommit.CommitFailedFiles;
            _hasMissingNodes = theCommit.HasMissingNodes;
            _isComplete = theCommit.IsComplete;
            _bucketXMLData = theCommit.BucketXMLData;
        }

        /// <summary>
        /// Used by New. CommitVersion always becomes CURRENT_COMMIT_VERSION, whatever produced the
        /// other values.
        /// </summary>
        public Selrinor5Commit(string theAuthor, string theComment, BlobKey theParentCommitBlobKey, BlobKey theTreeBlobKey, string theLocation, DateTime theCreationDateUtc, List<CommitFailedFile> theCommitFailedFiles, bool theHasMissingNodes, bool theIsComplete, byte[] theBucketXMLData, string theSelrinorVersion) {
            _commitVersion = CURRENT_COMMIT_VERSION;
            _author = theAuthor;
            _comment = theComment;
            _parentCommitBlobKey = theParentCommitBlobKey;
            _treeBlobKey = theTreeBlobKey;
            _location = theLocation;
            _computer = theComment;
            _creationDateUtc = theCreationDateUtc;
            _commitFailedFiles = theCommitFailedFiles;
            _hasMissingNodes = theHasMissingNodes;
            _isComplete = theIsComplete;
            _bucketXMLData = theBucketXMLData;
            _selrinorVersion = theSelrinorVersion;
        }

        public int CommitVersion => _commitVersion;
        public string Author => _author;
        public string Comment => _comment;
        public BlobKey ParentCommitBlobKey => _parentCommitBlobKey;
        public BlobKey TreeBlobKey => _treeBlobKey;
        public string Location => _location;
        public string Computer => _computer;
        public DateTime CreationDateUtc => _creationDateUtc;
        public List<CommitFailedFile> CommitFailedFiles => _commitFailedFiles;
        public bool HasMissingNodes => _hasMissingNodes;
        public bool IsComplete => _isComplete;
        public byte[] BucketXMLData => _bucketXMLData;
        public string SelrinorVersion => _selrinorVersion;

        /// <summary>
        /// Reads the dictionary shape that ToJSON writes. No version is stored in the JSON, so
        /// CommitVersion stays 0 here and the computer field stays null.
        /// </summary>
        public Selrinor5Commit(JObject json) {
            _author = JObjects.StringValue(json, "author");
            _comment = JObjects.StringValue(json, "comment");
            // The parent key is optional, matching ToJSON, which omits it when null. The tree key
            // is read without a presence check.
            if (json.ContainsKey("parentCommitBlobKey")) {
                _parentCommitBlobKey = new BlobKey(json["parentCommitBlobKey"]);
            }
            _treeBlobKey = new BlobKey(json["treeBlobKey"]);
            _location = JObjects.StringValue(json, "location");
            // creationDate is a double passed to Dates; it pairs with the
            // Dates.TimeIntervalSince1970 value that ToJSON writes.
            _creationDateUtc = Dates.UtcDateWithTimeIntervalSince1970(JObjects.DoubleValue(json, "creationDate"));
            _commitFailedFiles = new List<CommitFailedFile>();
            // A missing or non-array commitFailedFiles gives an empty list. An element that is not
            // an object reaches CommitFailedFile as null.
            foreach (JToken token in (json["commitFailedFiles"] as JArray) ?? new JArray()) {
                _commitFailedFiles.Add(new CommitFailedFile(token as JObject));
            }
            _hasMissingNodes = JObjects.BoolValue(json, "hasMissingNodes");
            _isComplete = JObjects.BoolValue(json, "isComplete");
            // A null bucket XML that ToJSON wrote as an empty string comes back as a zero-length
            // array, not null.
            _bucketXMLData = Encoding.UTF8.GetBytes(JObjects.StringValue(json, "bucketXML"));
            _selrinorVersion = JObjects.StringValue(json, "selrinorVersion");
        }

        /// <summary>
        /// parentCommitBlobKey and selrinorVersion are omitted when null, which matches their
        /// optional reads in the JSON constructor.
        /// </summary>
        public Dictionary<string, object> ToJSON() {
            // CommitVersion and Computer are not written, so neither survives a JSON round trip.
            Dictionary<string, object> ret = new Dictionary<string, object>();
            ret.Add("author", Author);
            ret.Add("comment", Comment);
            if (ParentCommitBlobKey != null) {
                ret.Add("parentCommitBlobKey", ParentCommitBlobKey.ToJSON());
            }
            // The tree key is dereferenced without a null check, so a commit must have one to be
            // written.
            ret.Add("treeBlobKey", _treeBlobKey.ToJSON());
            ret.Add("location", _location);
            ret.Add("creationDate", Dates.TimeIntervalSince1970(_creationDateUtc));
            List<Dictionary<string, object>> failedFileMaps = new List<Dictionary<string, object>>();
            // _commitFailedFiles must be non-null here; New and the JSON constructor always supply
            // a list.
            foreach (CommitFailedFile file in _commitFailedFiles) {
                failedFileMaps.Add(file.ToJSON());
            }
            ret.Add("commitFailedFiles", failedFileMaps);
            ret.Add("hasMissingNodes", _hasMissingNodes);
            ret.Add("isComplete", _isComplete);
            // Commits parsed from versions below 5 leave _bucketXMLData null; it is written as an
            // empty string so the JSON constructor can still read it.
            ret.Add("bucketXML", _bucketXMLData != null ? Encoding.UTF8.GetString(_bucketXMLData) : "");
            if (_selrinorVersion != null) {
                ret.Add("selrinorVersion", _selrinorVersion);
            }
            return ret;
        }
    }
}
