/*
 * Reads and writes a versioned binary record of one backup snapshot: author, comment, at most one
 * parent key, the tree key, location, creation time, failed files, status flags, bucket XML data
 * and a version string. NewCommit parses a stream field by field, using the number in a 10-byte
 * header to decide which fields are present. It returns null at the first failed read, leaving the
 * reader's error in place. WriteToStream always writes the layout of CURRENT_COMMIT_VERSION, so a
 * commit read from an older version is written back in the newest form. CommitFailedFile reads and
 * writes its own pair of strings.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace Selrinor {
	public class Commit {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Highest version NewCommit accepts, and the only version WriteToStream writes.
		/// </summary>
		public const int CURRENT_COMMIT_VERSION = 12;
		/// <summary>
		/// "CommitV" is 7 bytes and the version takes 3 digits, so "CommitV012" is exactly 10
		/// bytes.
		/// </summary>
		private const int HEADER_LENGTH = 10;

		public static string GetErrorDomain() {
			return "CommitErrorDomain";
		}

		/// <summary>
		/// Fields must be read in the same order WriteToStream writes them, because nothing in the
		/// stream marks where a field starts. Any failed read returns null and leaves error as set
		/// by the helper that failed.
		/// </summary>
		public static Commit NewCommit(MemoryStream theStream, ref FError error) {
			byte[] headerBytes = Streams.ReadExactly(theStream, HEADER_LENGTH, ref error);
			if (headerBytes == null) {
				return null;
			}
			string header = Encoding.UTF8.GetString(headerBytes);

			// The header must be "CommitV" followed only by digits, so "CommitV012" gives version
			// 12.
			Match m = Regex.Match(header, @"^CommitV(\d+)$");
			if (!m.Success) {
				error = new FError(GetErrorDomain(), -1, "invalid commit header: " + header);
				return null;
			}
			uint theCommitVersion = uint.Parse(m.Groups[1].Value);
			// Only newer versions are rejected. Older ones are accepted and handled by the version
			// checks below.
			if (theCommitVersion > CURRENT_COMMIT_VERSION) {
				error = new FError(GetErrorDomain(), -1, "invalid Commit version: " + theCommitVersion + "");
				return null;
			}

			string authorVal = null;
			if (!StringIO.Read(ref authorVal, theStream, ref error)) {
				return null;
			}
			string commentVal = null;
			if (!StringIO.Read(ref commentVal, theStream, ref error)) {
				return null;
			}

			// The stream stores a count of parent keys, but only the first is kept. Every later
			// entry is still read, so the stream stays aligned, and is then dropped with a log
			// message.
			ulong count = 0;
			if (!IntegerIO.ReadUInt64(ref count, theStream, ref error)) {
				return null;
			}
			BlobKey parentCommitBlobKey = null;
			for (ulong i = 0; i < count; i++) {
				string sha1 = null;
				if (!StringIO.Read(ref sha1, theStream, ref error)) {
					return null;
				}
				bool stretchEncryptionKey = false;
				// The per-parent stretch flag exists only from version 4 on. Earlier commits keep
				// false.
				if (theCommitVersion >= 4 && !BooleanIO.Read(ref stretchEncryptionKey, theStream, ref error)) {
					return null;
				}
				if (parentCommitBlobKey != null) {
					log.Error("IGNORING EXTRA PARENT COMMIT BLOB KEY!");
					continue;
				}
				// Parent keys are always built with no compression.
				parentCommitBlobKey = BlobKey.newBlobKey(sha1, Bucket.StorageType.S3, stretchEncryptionKey, BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone, ref error);
				if (parentCommitBlobKey == null) {
					return null;
				}
			}

			string treeBlobKeySHA1Val = null;
			if (!StringIO.Read(ref treeBlobKeySHA1Val, theStream, ref error)) {
				return null;
			}
			bool stretchTreeKeyVal = false;
			if (theCommitVersion >= 4 && !BooleanIO.Read(ref stretchTreeKeyVal, theStream, ref error)) {
				return null;
			}
			BlobKey.BlobKeyCompressionType compressionType = BlobKey.BlobKeyCompressionType.BlobKeyCompressionNone;
			// Versions 8 to 10 store a bool, so true becomes compression type 1 and false becomes
			// 0. Versions 11 and later store the type as a uint32. Below 8 there is no field and
			// no compression is used.
			if (theCommitVersion >= 8 && theCommitVersion <= 10) {
				bool gzipVal = false;
				if (!BooleanIO.Read(ref gzipVal, theStream, ref error)) {
					return null;
				}
				compressionType = (BlobKey.BlobKeyCompressionType)(gzipVal ? 1 : 0);
			} else if (theCommitVersion >= 11) {
				uint ct = 0;
				if (!IntegerIO.ReadUInt32(ref ct, theStream, ref error)) {
					return null;
				}
				compressionType = (BlobKey.BlobKeyCompressionType)ct;
			}
			BlobKey treeBlobKeyVal = BlobKey.newBlobKey(treeBlobKeySHA1Val, Bucket.StorageType.S3, stretchTreeKeyVal, compressionType, ref error);
			if (treeBlobKeyVal == null) {
				return null;
			}

			string locationVal = null;
			if (!StringIO.Read(ref locationVal, theStream, ref error)) {
				return null;
			}

			// Log any error that might be present in the URL-encoded computer name, but ignore failures.
			try {
				// The decoded value is thrown away here. The constructor decodes the location
				// again to fill Computer.
				Match m1 = Regex.Match(locationVal, @"^file://([^/]+)/");
				if (m1.Success) {
					HttpUtility.UrlDecode(m1.Groups[1].Value);
				}
			} catch (Exception x) {
				log.Error("failed to read Commit location: " + x.Message);
			}

			// Versions before 8 carry an extra string and, from version 4, a bool. Both are read
			// and discarded only to reach the next field.
			if (theCommitVersion < 8) {
				string unused = null;
				if (!StringIO.Read(ref unused, theStream, ref error)) {
					return null;
				}
				bool legacyIsEncrypted = false;
				if (theCommitVersion >= 4 && !BooleanIO.Read(ref legacyIsEncrypted, theStream, ref error)) {
					return null;
				}
			}

			DateTime? creationDate = null;
			if (!DateIO.Read(ref creationDate, theStream, ref error)) {
				return null;
			}

			// Stays empty for versions before 3, which have no failed-file section.
			List<CommitFailedFile> failedFilesVal = new List<CommitFailedFile>();
			if (theCommitVersion >= 3) {
				ulong failedFilesCount = 0;
				if (!IntegerIO.ReadUInt64(ref failedFilesCount, theStream, ref error)) {
					return null;
				}
				for (ulong i = 0; i < failedFilesCount; i++) {
					CommitFailedFile cff = CommitFailedFile.NewCommitFailedFile(theStream, ref error);
					if (cff == null) {
						return null;
					}
					failedFilesVal.Add(cff);
				}
			}

			bool hasMissingNodesVal = false;
			if (theCommitVersion >= 8) {
				if (!BooleanIO.Read(ref hasMissingNodesVal, theStream, ref error)) {
					return null;
				}
			}

			// Defaults to true for versions before 9, while hasMissingNodesVal defaults to false
			// before version 8.
			bool isCompleteVal = true;
			if (theCommitVersion >= 9) {
				if (!BooleanIO.Read(ref isCompleteVal, theStream, ref error)) {
					return null;
				}
			}

			// Stays null before version 5. arqVersionVal likewise stays null before version 12.
			byte[] bucketXMLData = null;
			if (theCommitVersion >= 5 && !DataIO.Read(ref bucketXMLData, theStream, ref error)) {
				return null;
			}

			string arqVersionVal = null;
			if (theCommitVersion >= 12 && !StringIO.Read(ref arqVersionVal, theStream, ref error)) {
				return null;
			}

			// The constructor sets CommitVersion to the current version, not to the version that
			// was parsed.
			return new Commit(authorVal, commentVal, parentCommitBlobKey, treeBlobKeyVal, locationVal, creationDate.Value, failedFilesVal, hasMissingNodesVal, isCompleteVal, bucketXMLData, arqVersionVal);
		}

		private int commitVersion;
		private string author;
		private string comment;
		private BlobKey parentCommitBlobKey;
		private BlobKey treeBlobKey;
		private string location;
		private string computer;
		private DateTime creationDateUtc;
		private List<CommitFailedFile> commitFailedFiles;
		private bool hasMissingNodes;
		private bool isComplete;
		private byte[] bucketXMLData;
		private string arqVersion;
		/// <summary>
		/// Builds a copy that points at a different parent. The failed-files list and bucket XML
		/// array are assigned by reference, so they are the same objects as theCommit's.
		/// </summary>
		public Commit(Commit theCommit, BlobKey theParentCommitBlobKey) {
			this.author = theCommit.Author;
			this.comment = theCommit.Comment;
			this.parentCommitBlobKey = theParentCommitBlobKey;
			this.treeBlobKey = theCommit.TreeBlobKey;
			this.location = theCommit.Location;
			this.computer = theCommit.Computer;
			this.creationDateUtc = theCommit.CreationDateUtc;
			this.commitFailedFiles = theCommit.CommitFailedFiles;
			this.hasMissingNodes = theCommit.HasMissingNodes;
			this.isComplete = theCommit.IsComplete;
			this.bucketXMLData = theCommit.BucketXMLData;
		}
		public Commit(string theAuthor, string theComment, BlobKey theParentCommitBlobKey, BlobKey theTreeBlobKey, string theLocation, DateTime theCreationDateUtc, List<CommitFailedFile> theCommitFailedFiles, bool theHasMissingNodes, bool theIsComplete,
			byte[] theBucketXMLData, string theArqVersion) {
			this.commitVersion = Commit.CURRENT_COMMIT_VERSION;
			this.author = theAuthor;
			this.comment = theComment;
			this.parentCommitBlobKey = theParentCommitBlobKey;
			this.treeBlobKey = theTreeBlobKey;
			this.location = theLocation;
			Match locationMatch = theLocation == null ? Match.Empty : Regex.Match(theLocation, @"^file://([^/]+)/");
			this.computer = locationMatch.Success ? HttpUtility.UrlDecode(locationMatch.Groups[1].Value) : null;
			this.creationDateUtc = theCreationDateUtc;
			this.commitFailedFiles = theCommitFailedFiles;
			this.hasMissingNodes = theHasMissingNodes;
			this.isComplete = theIsComplete;
			this.bucketXMLData = theBucketXMLData;
			this.arqVersion = theArqVersion;
		}

		public int CommitVersion {
			get { return commitVersion; }
		}
		public string Author {
			get { return author; }
		}
		public string Comment {
			get { return comment; }
		}
		public BlobKey ParentCommitBlobKey {
			get { return parentCommitBlobKey; }
		}
		public BlobKey TreeBlobKey {
			get { return treeBlobKey; }
		}
		public string Location {
			get { return location; }
		}
		public string Computer {
			get { return computer; }
		}
		public DateTime CreationDateUtc {
			get { return creationDateUtc; }
		}
		public List<CommitFailedFile> CommitFailedFiles {
			get { return commitFailedFiles; }
		}
		public bool HasMissingNodes {
			get { return hasMissingNodes; }
		}
		public bool IsComplete {
			get { return isComplete; }
		}
		public byte[] BucketXMLData {
			get { return bucketXMLData; }
		}
		public string ArqVersion {
			get { return arqVersion; }
		}

		/// <summary>
		/// Writes the fields in the order NewCommit reads them for version 12. The parent count is
		/// always 0 or 1. The method returns true whenever it completes and never sets error.
		/// </summary>
		public bool WriteToStream(MemoryStream stream, ref FError error) {
			// The "000" format pads to three digits, so 12 becomes "012". A version of 1000 or
			// more would give 11 bytes and hit the exception below.
			string header = "CommitV" + string.Format("{0,1:000}", CURRENT_COMMIT_VERSION);
			byte[] headerData = Encoding.UTF8.GetBytes(header);
			if (headerData.Length != HEADER_LENGTH) {
				throw new Exception("must be " + HEADER_LENGTH + " bytes");
			}
			stream.Write(headerData, 0, headerData.Length);

			StringIO.Write(author, stream);
			StringIO.Write(comment, stream);

			if (parentCommitBlobKey == null) {
				IntegerIO.WriteUInt64(0, stream);
			} else {
				IntegerIO.WriteUInt64(1, stream);
				StringIO.Write(parentCommitBlobKey.SHA1, stream);
				BooleanIO.Write(parentCommitBlobKey.StretchEncryptionKey, stream);
			}

			StringIO.Write(treeBlobKey.SHA1, stream);
			BooleanIO.Write(treeBlobKey.StretchEncryptionKey, stream);
			// Written as a uint32, matching how NewCommit reads compression for version 11 and
			// later.
			IntegerIO.WriteUInt32((uint)treeBlobKey.CompressionType, stream);

			StringIO.Write(location, stream);
			DateIO.Write(creationDateUtc, stream);

			IntegerIO.WriteUInt64((ulong)CommitFailedFiles.Count, stream);
			foreach (CommitFailedFile cff in commitFailedFiles) {
				cff.WriteToStream(stream);
			}

			BooleanIO.Write(hasMissingNodes, stream);
			BooleanIO.Write(isComplete, stream);
			DataIO.Write(bucketXMLData, stream);

			StringIO.Write(arqVersion, stream);

			return true;
		}
	}

	/// <summary>
	/// Holds the path and error message of one file that failed, stored in the stream as two
	/// consecutive strings.
	/// </summary>
	public class CommitFailedFile {
		private string path;
		private string errorMessage;

		public static CommitFailedFile NewCommitFailedFile(Stream theStream, ref FError error) {
			string thePath = null;
			string theErrorMessage = null;
			// The short-circuit means the message is read only if reading the path succeeded.
			if (!StringIO.Read(ref thePath, theStream, ref error)
				|| !StringIO.Read(ref theErrorMessage, theStream, ref error)) {
				return null;
			}
			return new CommitFailedFile(thePath, theErrorMessage);
		}

		public CommitFailedFile(string thePath, string theErrorMessage) {
			this.path = thePath;
			this.errorMessage = theErrorMessage;
		}

		public string Path {
			get { return path; }
		}
		public string ErrorMessage {
			get { return errorMessage; }
		}

		public void WriteToStream(MemoryStream theStream) {
			StringIO.Write(path, theStream);
			StringIO.Write(errorMessage, theStream);
		}
	}

	/// <summary>
	/// Pairs a commit with a blob key in one immutable value.
	/// </summary>
	public class BlobKeyCommitPair {
		private BlobKey blobKey;
		private Commit commit;
		public BlobKeyCommitPair(BlobKey theBlobKey, Commit theCommit) {
			this.blobKey = theBlobKey;
			this.commit = theCommit;
		}
		public BlobKey BlobKey {
			get { return blobKey; }
		}
		public Commit Commit {
			get { return commit; }
		}
	}
}
