/*
 * Holds the settings of one backed-up folder: its identifiers, local path and mount point, storage
 * type and vault details, the relative paths turned off, and a set of exclude rules. A bucket is
 * built from plain values, from a property-list dictionary, or by BucketIO's binary reader. It is
 * written back out with ToXMLData or BucketIO.Write. GetStateForPath combines the ignored paths
 * and the exclude rules to decide whether a path is backed up, skipped, or has skipped entries
 * below it. The IgnoredRelativePaths setter keeps the ignored list free of duplicates and sorted
 * longest first, and every constructor but the first goes through that setter.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using log4net;

namespace Selrinor
{
	public class Bucket
	{
		public static string GetErrorDomain() {
			return "BucketErrorDomain";
		}
		
		/// <summary>
		/// Mixed means the path itself is not turned off, but some ignored entry lies below it.
		/// </summary>
		public enum PathState {Off = 0, On = 1, Mixed = 2};
		/// <summary>
		/// Both the plist and the binary forms store these as integers, so the numbers must stay
		/// fixed; casting an unlisted integer gives an unnamed value without error.
		/// </summary>
		public enum StorageType { S3 = 1, Glacier = 2, S3Glacier = 3 };
		
		public const string BUCKET_PLIST_SALT = "BucketPL";
		
		static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		
		Target target;
		string bucketUUID;
		string bucketName;
		string computerUUID;
		string localPath;
		string localMountPoint;
		StorageType storageType;
		string vaultName;
		DateTime? vaultCreatedDate;
		DateTime? plistDeletedDate;
		bool skipDuringBackup;
		bool skipIfNotMounted;
		
		/// <summary>
		/// Holds paths relative to localPath, where the empty string stands for the whole bucket.
		/// The list object is never replaced: the setter refills it in place.
		/// </summary>
		List<string> ignoredRelativePaths = new List<string>();
		/// <summary>
		/// The first constructor leaves this set empty, the plist constructor fills it, and the IO
		/// constructor replaces it with the caller's set.
		/// </summary>
		BucketExcludeSet excludeSet = new BucketExcludeSet();
		
		/// <summary>
		/// Ignored paths are added in the set's own enumeration order, skipping the setter's sort.
		/// The vault, date and skip fields keep their defaults of null or false.
		/// </summary>
		public Bucket(Target theTarget, string theBucketUUID, string theBucketName, string theComputerUUID, string thePath, HashSet<string> theIgnoredRelativePaths, string theMountPoint, StorageType theStorageType) {
			target = theTarget;
			bucketUUID = theBucketUUID;
			bucketName = theBucketName;
			computerUUID = theComputerUUID;
            localPath = thePath;
			this.ignoredRelativePaths.AddRange(theIgnoredRelativePaths);
			localMountPoint = theMountPoint;
			storageType = theStorageType;
		}
		
		// used by IO
		public Bucket(Target theTarget,
			string theBucketUUID,
			string theBucketName,
			string theComputerUUID,
			string thePath,
			string theMountPoint,
			StorageType theStorageType,
			string theVaultName,
			DateTime? theVaultCreatedDate,
			DateTime? thePlistDeletedDate,
			List<string> theIgnoredRelativePaths,
			BucketExcludeSet theExcludeSet,
			bool theSkipDuringBackup,
			bool theSkipIfNotMounted) {
			target = theTarget;
			bucketUUID = theBucketUUID;
			bucketName = theBucketName;
			computerUUID = theComputerUUID;
            localPath = thePath;
			localMountPoint = theMountPoint;
			storageType = theStorageType;
			vaultName = theVaultName;
			vaultCreatedDate = theVaultCreatedDate;
			plistDeletedDate = thePlistDeletedDate;
			// Goes through the setter, so the caller's list is copied, deduplicated and sorted
			// rather than kept.
			this.IgnoredRelativePaths = new List<string>(theIgnoredRelativePaths);
			// The exclude set is kept by reference, not copied.
			excludeSet = theExcludeSet;
			skipDuringBackup = theSkipDuringBackup;
			skipIfNotMounted = theSkipIfNotMounted;
		}

		/// <summary>
		/// Expects the key layout that ToXMLData writes. The five string keys and Excludes are read
		/// without a presence check, while the other keys are optional. Excludes may also be in the
		/// Conditions layout that BucketExcludeSet.LoadFromPlist accepts.
		/// </summary>
		public Bucket(Target theTarget, DictNode thePlist) {
			target = theTarget;
			bucketUUID = thePlist.StringNodeForKey("BucketUUID").StringValue();
			bucketName = thePlist.StringNodeForKey("BucketName").StringValue();
			computerUUID = thePlist.StringNodeForKey("ComputerUUID").StringValue();
			localPath = thePlist.StringNodeForKey("LocalPath").StringValue();
			localMountPoint = thePlist.StringNodeForKey("LocalMountPoint").StringValue();
			
			// A missing StorageType means S3. A present value is cast without a range check, so 7
			// gives an unnamed enum value.
			storageType = StorageType.S3;
			if (thePlist.ContainsKey("StorageType")) {
				storageType = (StorageType)(thePlist.IntegerNodeForKey("StorageType").IntValue());
			}
			if (thePlist.ContainsKey("VaultName")) {
				vaultName = thePlist.StringNodeForKey("VaultName").StringValue();;
			}
			if (thePlist.ContainsKey("VaultCreatedTime")) {
				// A date that fails to convert is logged at debug level and left null, so a bad
				// value does not stop the load.
				try {
					vaultCreatedDate = Dates.UtcDateWithTimeIntervalSinceReferenceDate(thePlist.RealNodeForKey("VaultCreatedTime").DoubleValue());
				}
				catch (Exception e) {
					log.Debug("failed to set VaultCreatedTime from plist value: " + e);
				}
			}
			if (thePlist.ContainsKey("PlistDeletedTime")) {
				try {
					plistDeletedDate = Dates.UtcDateWithTimeIntervalSinceReferenceDate(thePlist.RealNodeForKey("PlistDeletedTime").DoubleValue());
				}
				catch (Exception e) {
					log.Debug("failed to set PlistDeletedTime from plist value: " + e);
				}
			}
			
			List<string> newIgnoredRelativePaths = new List<string>();
			if (thePlist.ContainsKey("IgnoredRelativePaths")) {
				// Each element is cast to StringNode, so a non-string element throws
				// InvalidCastException.
				ArrayNode array = (ArrayNode)thePlist.GetNodeForKey("IgnoredRelativePaths");
				for (int i = 0; i < array.Size; i++) {
					newIgnoredRelativePaths.Add(((StringNode)(array.GetPListNodeAtIndex(i))).StringValue());
				}
			}
			// Assigned through the setter, so duplicates from the file are dropped and the list is
			// sorted longest first.
			IgnoredRelativePaths = newIgnoredRelativePaths;
			
			excludeSet.LoadFromPlist((DictNode)thePlist.GetNodeForKey("Excludes"), localPath);
			
			if (thePlist.ContainsKey("SkipDuringBackup")) {
				skipDuringBackup = thePlist.BooleanNodeForKey("SkipDuringBackup").BoolValue();
			}
			if (thePlist.ContainsKey("SkipIfNotMounted")) {
				skipIfNotMounted = thePlist.BooleanNodeForKey("SkipIfNotMounted").BoolValue();
			}
		}
		
		/// <summary>
		/// The new bucket gets its own ignored-path list but shares this bucket's Target and
		/// BucketExcludeSet objects, so a change to the excludes of one shows in both.
		/// </summary>
		public Bucket Copy() {
			return new Bucket(target, bucketUUID, bucketName, computerUUID, localPath, localMountPoint, storageType, vaultName, vaultCreatedDate, plistDeletedDate, ignoredRelativePaths, excludeSet, skipDuringBackup, skipIfNotMounted);
		}

		public BucketExcludeSet BucketExcludeSet {
			get { return excludeSet; }
		}
		public Target Target {
			get { return target; }
		}
		public string BucketName { 
			get {
				return bucketName;
			}
		}
		public string BucketUUID { 
			get {
				return bucketUUID;
			}
		}
		public string ComputerUUID {
			get {
				return computerUUID;
			}
		}
		public string LocalPath {
			get {
				return localPath;
			}
		}
		public string LocalMountPoint {
			get {
				return localMountPoint;
			}
		}
		public List<string> IgnoredRelativePaths {
			get {
				return ignoredRelativePaths;
			}
			// Duplicates are dropped through a HashSet. The list is then sorted longer paths
			// first, and equal lengths by string comparison: {"/c", "/a/b", "/a", "/a"} becomes
			// "/a/b", "/a", "/c". Because the set is filled before Clear, value may be this same
			// list.
			set {
				HashSet<string> hashSet = new HashSet<string>();
				foreach (string ignoredRelativePath in value) {
					hashSet.Add(ignoredRelativePath);
				}
				ignoredRelativePaths.Clear();
				ignoredRelativePaths.AddRange(hashSet);
				ignoredRelativePaths.Sort(delegate(string x, string y) {
					if (x.Length != y.Length) {
						return x.Length < y.Length ? 1 : -1;
					}
					return x.CompareTo(y);
				});
			}
		}
		public DateTime? PlistDeletedDate {
			get {
				return plistDeletedDate;
			}
			set {
				plistDeletedDate = value;
			}
		}
		public StorageType BucketStorageType {
			get {
				return storageType;
			}
		}
		public string VaultName {
			get {
				return vaultName;
			}
		}
		public DateTime? VaultCreatedDate {
			get {
				return vaultCreatedDate;
			}
		}
		public bool SkipDuringBackup {
			get {
				return skipDuringBackup;
			}
			set {
				skipDuringBackup = value;
			}
		}
		public bool SkipIfNotMounted {
			get {
				return skipIfNotMounted;
			}
			set {
				skipIfNotMounted = value;
			}
		}
		
		/// <summary>
		/// Returns Off if an ignored entry equals the path or is an ancestor of it, Mixed if the
		/// only entries found lie below the path, and otherwise On. A matching exclude then forces
		/// Off unless ignoreExcludes is true. Off breaks out of the loop and overrides an earlier
		/// Mixed, so the result does not depend on list order.
		/// </summary>
		public PathState GetStateForPath(string thePath, bool ignoreExcludes) {
			// An empty entry turns off every path before any other check.
			if (ignoredRelativePaths.Contains("")) {
				return PathState.Off;
			}
			PathState state = PathState.On;
			// Assumes thePath begins with localPath, since the prefix is cut by length only:
			// localPath "/Users/me" and thePath "/Users/me/Docs" give "/Docs". A path shorter than
			// localPath throws ArgumentOutOfRangeException.
			string relativePath = thePath.Substring(localPath.Length);
			foreach (string ignoredRelativePath in ignoredRelativePaths) {
				if (relativePath.Equals(ignoredRelativePath) || (relativePath.StartsWith(ignoredRelativePath) && (relativePath.Length > ignoredRelativePath.Length) && (relativePath[ignoredRelativePath.Length] == '/'))) {
					state = PathState.Off;
					break;
				}
				// Example with ignored "/a/b": relative "/a" gives Mixed, "/a/b/c" gives Off,
				// "/ab" stays On. The loop stops at the first entry that gives Off.
				if (ignoredRelativePath.StartsWith(relativePath) || relativePath.Length == 0) {
					if (ignoredRelativePath.Length > relativePath.Length) {
						// At the bucket root ("" or "/"), any longer entry makes the state Mixed.
						// Deeper down, the entry must continue with '/' right after the path.
						if (relativePath.Equals("") || relativePath.Equals("/") || (ignoredRelativePath[relativePath.Length] == '/')) {
							state = PathState.Mixed;
							continue;
						}
					}
				}
			}
			// Excludes are tested against the full path and its last component, and they win over
			// both On and Mixed.
			if (!ignoreExcludes && excludeSet.MatchesFullPathAndFilename(thePath, Strings.GetLastPathComponent(thePath))) {
				return PathState.Off;
			}
			return state;
		}
		
		/// <summary>
		/// Writes the keys the plist constructor reads, plus Endpoint from the target. Returns the
		/// XML bytes, or null after logging if the conversion fails.
		/// </summary>
		public byte[] ToXMLData() {
			DictNode plist = new DictNode();
			plist.PutString("Endpoint", target.Endpoint.ToString());
			plist.PutString("BucketUUID", bucketUUID);
			plist.PutString("BucketName", bucketName);
			plist.PutString("ComputerUUID", computerUUID);
			plist.PutString("LocalPath", localPath);
			plist.PutString("LocalMountPoint", localMountPoint);
			plist.PutInt("StorageType", (int)storageType);
			plist.PutString("VaultName", vaultName);
			// Dates are written only when set, which matches the constructor's ContainsKey checks.
			if (vaultCreatedDate.HasValue) {
				plist.PutDouble("VaultCreatedTime", Dates.TimeIntervalSinceReferenceDate(vaultCreatedDate.Value));
			}
			if (plistDeletedDate.HasValue) {
				plist.PutDouble("PlistDeletedTime", Dates.TimeIntervalSinceReferenceDate(plistDeletedDate.Value));
			}
			
			ArrayNode ignoredRelativePathsArray = new ArrayNode();
			plist.Put("IgnoredRelativePaths", ignoredRelativePathsArray);
			
			List<string> sortedIgnoredRelativePaths = new List<string>();
			sortedIgnoredRelativePaths.AddRange(ignoredRelativePaths);
			// A copy is sorted in default string order, so the in-memory longest-first list is
			// left unchanged; the setter restores that order on load.
			sortedIgnoredRelativePaths.Sort();
			
			foreach (string ignoredRelativePath in sortedIgnoredRelativePaths) {
				ignoredRelativePathsArray.Add(new StringNode(ignoredRelativePath));
			}
			// Written in the excludes-array layout that the second branch of LoadFromPlist reads
			// back.
			plist.Put("Excludes", excludeSet.ToPlist());
			
			plist.PutBoolean("SkipDuringBackup", skipDuringBackup);
			plist.PutBoolean("SkipIfNotMounted", skipIfNotMounted);
			
			FError error = null;
			byte[] xmlData = plist.ToXMLData(ref error);
			if (xmlData == null) {
				log.Error("failed to convert plist to XML! " + error);
			}
			return xmlData;
		}
		
		public override string ToString() {
			int count = ignoredRelativePaths.Count;
			// The noun is singular only when exactly one path is ignored, as in "(1 ignored
			// path)".
			return "<Bucket " + bucketUUID + ": " + localPath + " (" + count + " ignored path" + ((count == 1) ? "" : "s") + ")>";
		}
	}
}
