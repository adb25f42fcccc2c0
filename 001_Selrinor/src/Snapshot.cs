/*
 * Models one stored snapshot: its volumes keyed by disk identifier, its creation time, its plan
 * identity and settings, its recorded errors and its Arq 5 import details. A Snapshot is built in
 * one of two ways. From live values, the constructor derives the name and storage path from the
 * creation time. From parsed JSON, those values are read back as stored. ToJSON writes the same
 * keys the JSON constructor reads and leaves out optional ones that are null. SnapshotVolume and
 * SnapshotError follow the same read/write pairing for their parts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;

namespace Selrinor
{
	public class Snapshot
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public int Version {
			get {
				return this._version;
			}
		}
		/// <summary>
		/// The dictionary passed to the constructor is kept as is, and this property hands out that
		/// same instance.
		/// </summary>
		public Dictionary<string, SnapshotVolume> SnapshotVolumesByDiskIdentifier {
			get {
				return this._snapshotVolumesByDiskIdentifier;
			}
		}
		public DateTime CreationDateUtc {
			get {
				return this._creationDateUtc;
			}
		}
		public string Name {
			get {
				return this._name;
			}
		}
		public bool IsComplete {
			get {
				return this._isComplete;
			}
		}
		public string PlanUUID {
			get {
				return this._planUUID;
			}
		}
		public Dictionary<string, object> PlanJSON {
			get {
				return this._planJSON;
			}
		}
		public List<SnapshotError> SnapshotErrors {
			get {
				return this._snapshotErrors;
			}
		}
		public string ArqVersion {
			get {
				return this._arqVersion;
			}
		}
		public ComputerOSType ComputerOSType {
			get {
				return this._computerOSType;
			}
		}
		public bool IsImportedFromArq5 {
			get {
				return this._isImportedFromArq5;
			}
		}
		public string RelativePath {
			get {
				return this._relativePath;
			}
		}
		public string Arq5BucketUUID {
			get {
				return this._arq5BucketUUID;
			}
		}
		public string Arq5BucketName {
			get {
				return this._arq5BucketName;
			}
		}
		public bool IsArchived {
			get {
				return this._isArchived;
			}
		}
		/// <summary>
		/// Sums the ItemSize of each volume's root node. The total is zero for a snapshot with no
		/// volumes.
		/// </summary>
		public long TotalBytes {
			get {
				long ret = 0;
				foreach (SnapshotVolume sv in this._snapshotVolumesByDiskIdentifier.Values) {
					ret += (long)sv.Node.ItemSize;
				}
				return ret;
			}
		}
		/// <summary>
		/// Sums the ContainedFilesCount of each volume's root node, in the same way as TotalBytes.
		/// </summary>
		public long TotalFiles {
			get {
				long ret = 0;
				foreach (SnapshotVolume sv in this._snapshotVolumesByDiskIdentifier.Values) {
					ret += (long)sv.Node.ContainedFilesCount;
				}
				return ret;
			}
		}
		/// <summary>
		/// Always stamps CURRENT_SNAPSHOT_VERSION. thePlanJSON must be non-null, because it is
		/// copied into a new dictionary.
		/// </summary>
		public Snapshot(Dictionary<string, SnapshotVolume> theSVsByDiskIdentifier, DateTime theCreationDateUtc, bool theIsComplete, string thePlanUUID, Dictionary<string, object> thePlanJSON, List<SnapshotError> theSnapshotErrors, string theArqVersion, ComputerOSType theComputerOSType, bool theIsImportedFromArq5, string theArq5BucketUUID, string theArq5BucketName, bool theIsArchived)
		{
			this._version = CURRENT_SNAPSHOT_VERSION;
			this._snapshotVolumesByDiskIdentifier = theSVsByDiskIdentifier;
			this._creationDateUtc = theCreationDateUtc;
			// The name is whole seconds since 1970, zero-padded to 12 digits. For example,
			// 987654321.7 truncates to 987654321 and becomes 000987654321.
			this._name = ((ulong)Dates.TimeIntervalSince1970(theCreationDateUtc)).ToString("D12");
			this._isComplete = theIsComplete;
			this._planUUID = thePlanUUID;
			this._arq5BucketUUID = theArq5BucketUUID;
			this._arq5BucketName = theArq5BucketName;
			this._isArchived = theIsArchived;
			// The shallow copy lets encryption_password be removed without touching the caller's
			// dictionary. Remove does nothing when the key is absent.
			Dictionary<string, object> planJSONCopy = new Dictionary<string, object>(thePlanJSON);
			planJSONCopy.Remove("encryption_password");
			this._planJSON = planJSONCopy;
			this._snapshotErrors = theSnapshotErrors;
			this._arqVersion = theArqVersion;
			this._computerOSType = theComputerOSType;
			this._isImportedFromArq5 = theIsImportedFromArq5;
			// The name is split after five characters into a folder and a file. So 000987654321
			// gives /<plan UUID>/snapshots/00098/7654321.snapshot.
			string subpath = this._name.Substring(0, 5);
			string filename = this._name.Substring(5);
			this._relativePath = "/" + thePlanUUID + "/snapshots/" + subpath + "/" + filename + ".snapshot";
		}
		/// <summary>
		/// The keys version, snapshotVolumesByDiskIdentifier, creationDate, name, isComplete,
		/// planUUID, computerOSType, snapshotErrors and relativePath must be present. The other
		/// keys are checked, and their fields stay null or false when the key is missing.
		/// </summary>
		public Snapshot(JObject theJSON)
		{
			// The version is read from the JSON rather than taken from CURRENT_SNAPSHOT_VERSION,
			// so a reloaded snapshot keeps its stored number.
			this._version = JObjects.IntValue(theJSON, "version");

			this._snapshotVolumesByDiskIdentifier = new Dictionary<string, SnapshotVolume>();
			// Each property of the object is one volume. The property name becomes the dictionary
			// key, and its value is parsed by SnapshotVolume.
			foreach (var jt in theJSON["snapshotVolumesByDiskIdentifier"]) {
				JProperty prop = (JProperty)jt;
				SnapshotVolume sv = new SnapshotVolume(prop.Value);
				this._snapshotVolumesByDiskIdentifier.Add(prop.Name, sv);
			}

			// creationDate is seconds since 1970 as a double, the same form ToJSON writes.
			this._creationDateUtc = Dates.UtcDateWithTimeIntervalSince1970(theJSON["creationDate"].Value<double>());

			// The name here, and relativePath at the end, are taken as stored rather than
			// recomputed from creationDate.
			this._name = theJSON["name"].Value<string>();

			this._isComplete = Newtonsoft.Json.Linq.Extensions.Value<bool>(theJSON["isComplete"]);
			this._planUUID = theJSON["planUUID"].Value<string>();
			if (theJSON["arq5BucketUUID"] != null) {
				this._arq5BucketUUID = theJSON["arq5BucketUUID"].Value<string>();
			}
			if (theJSON["arq5BucketName"] != null) {
				this._arq5BucketName = theJSON["arq5BucketName"].Value<string>();
			}
			if (theJSON["isArchived"] != null) {
				this._isArchived = theJSON["isArchived"].Value<bool>();
			}
			if (theJSON["planJSON"] != null) {
				// planJSON stays null when the key is absent, and ToJSON then leaves it out again.
				this._planJSON = theJSON["planJSON"].ToObject<Dictionary<string, object>>();
			} else {
				log.Debug("no planJSON in Snapshot JSON");
			}

			if (theJSON["arqVersion"] != null) {
				this._arqVersion = theJSON["arqVersion"].Value<string>();
			} else {
				log.Debug("no arqVersion in Snapshot JSON");
			}
			// computerOSType is required. Its number is cast straight to ComputerOSType.
			this._computerOSType = (ComputerOSType)Newtonsoft.Json.Linq.Extensions.Value<UInt32>(theJSON["computerOSType"]);
			if (theJSON["isImportedFromArq5"] != null) {
				this._isImportedFromArq5 = Newtonsoft.Json.Linq.Extensions.Value<bool>(theJSON["isImportedFromArq5"]);
			}

			this._snapshotErrors = new List<SnapshotError>();
			foreach (var jt in theJSON["snapshotErrors"]) {
				SnapshotError se = new SnapshotError(jt);
				this._snapshotErrors.Add(se);
			}

			this._relativePath = theJSON["relativePath"].Value<string>();
		}

		/// <summary>
		/// Produces a plain dictionary tree of the fields. Nested volumes and errors are converted
		/// through their own ToJSON, so the whole result can be serialized as one JSON object.
		/// </summary>
		public Dictionary<string, object> ToJSON()
		{
			Dictionary<string, object> ret = new Dictionary<string, object>();
			ret.Add("version", this._version);
			//
			// snapshotVolumesByDiskIdentifier
			//
			Dictionary<string, object> volumesByDiskIdentifier = new Dictionary<string, object>();
			foreach (string diskIdentifier in this._snapshotVolumesByDiskIdentifier.Keys) {
				SnapshotVolume sv = this._snapshotVolumesByDiskIdentifier[diskIdentifier];
				volumesByDiskIdentifier.Add(diskIdentifier, sv.ToJSON());
			}
			ret.Add("snapshotVolumesByDiskIdentifier", volumesByDiskIdentifier);

			ret.Add("creationDate", Dates.TimeIntervalSince1970(this._creationDateUtc));
			ret.Add("name", this._name);
			ret.Add("isComplete", this._isComplete);
			ret.Add("planUUID", this._planUUID);
			if (this._arq5BucketUUID != null) {
				ret.Add("arq5BucketUUID", this._arq5BucketUUID);
			}
			if (this._arq5BucketName != null) {
				ret.Add("arq5BucketName", this._arq5BucketName);
			}
			// isArchived is always written, even though the JSON constructor treats it as
			// optional. Re-saving a snapshot that lacked the key therefore adds it as false.
			ret.Add("isArchived", this._isArchived);
			if (this._planJSON == null) {
				log.Debug("_planJSON is null");
			} else {
				ret.Add("planJSON", this._planJSON);
			}
			if (this._arqVersion == null) {
				log.Debug("_arqVersion is null");
			} else {
				ret.Add("arqVersion", this._arqVersion);
			}
			// Stored as an integer, which the JSON constructor reads back as UInt32 and casts to
			// the enum.
			ret.Add("computerOSType", (int)this._computerOSType);
			ret.Add("isImportedFromArq5", this._isImportedFromArq5);
			//
			// snapshotErrors
			//
			List<Dictionary<string, object>> snapshotErrors = new List<Dictionary<string, object>>();
			foreach (SnapshotError se in this._snapshotErrors) {
				snapshotErrors.Add(se.ToJSON());
			}
			ret.Add("snapshotErrors", snapshotErrors);

			ret.Add("relativePath", this._relativePath);
			return ret;
		}

		private int _version;
		private Dictionary<string, SnapshotVolume> _snapshotVolumesByDiskIdentifier;
		private DateTime _creationDateUtc;
		private string _name;
		private bool _isComplete;
		private string _planUUID;
		private Dictionary<string, object> _planJSON;
		private List<SnapshotError> _snapshotErrors;
		private string _arqVersion;
		private ComputerOSType _computerOSType;
		private bool _isImportedFromArq5;
		private string _relativePath;
		private string _arq5BucketUUID;
		private string _arq5BucketName;
		private bool _isArchived;

		/// <summary>
		/// An instance field read only by the value-based constructor, which writes it as the
		/// version.
		/// </summary>
		private readonly int CURRENT_SNAPSHOT_VERSION = 1;
	}

	/// <summary>
	/// One recorded error, optionally tied to a disk, a volume and a path. isDirectory and
	/// errorMessage are the only keys the JSON constructor requires.
	/// </summary>
	public class SnapshotError
	{
		public string DiskIdentifier { get; private set; }
		public string VolumeName { get; private set; }
		public string RelativePath { get; private set; }
		public Boolean PathIsDirectory { get; private set; }
		public string ErrorMessage { get; private set; }

		public SnapshotError(string theErrorMessage, string theDiskIdentifier, string theVolumeName, string theRelativePath, Boolean thePathIsDirectory)
		{
			this.DiskIdentifier = theDiskIdentifier;
			this.VolumeName = theVolumeName;
			this.RelativePath = theRelativePath;
			this.PathIsDirectory = thePathIsDirectory;
			this.ErrorMessage = theErrorMessage;
		}
		public SnapshotError(JToken theJSON)
		{
			if (theJSON["diskIdentifier"] != null) {
				this.DiskIdentifier = theJSON["diskIdentifier"].Value<string>();
			}
			if (theJSON["volumeName"] != null) {
				this.VolumeName = theJSON["volumeName"].Value<string>();
			}
			if (theJSON["relativePath"] != null) {
				this.RelativePath = theJSON["relativePath"].Value<string>();
			}
			this.PathIsDirectory = theJSON["isDirectory"].Value<Boolean>();
			this.ErrorMessage = theJSON["errorMessage"].Value<string>();
		}

		/// <summary>
		/// Writes the three location keys only when they are set, matching the null checks in the
		/// JSON constructor.
		/// </summary>
		public Dictionary<string, object> ToJSON()
		{
			Dictionary<string, object> ret = new Dictionary<string, object>();
			if (this.DiskIdentifier != null) {
				ret.Add("diskIdentifier", this.DiskIdentifier);
			}
			if (this.VolumeName != null) {
				ret.Add("volumeName", this.VolumeName);
			}
			if (this.RelativePath != null) {
				ret.Add("relativePath", this.RelativePath);
			}
			ret.Add("errorMessage", this.ErrorMessage);
			ret.Add("isDirectory", this.PathIsDirectory);
			return ret;
		}
	}

	/// <summary>
	/// One volume and its root Node. All five keys must be present when the volume is read from
	/// JSON.
	/// </summary>
	public class SnapshotVolume
	{
		public string DiskIdentifier { get; private set; }
		public string Name { get; private set; }
		public string MountPoint { get; private set; }
		public Node Node { get; private set; }
		public bool IsImportedFromArq5 { get; private set; }

		public SnapshotVolume(string theDiskIdentifier, string theName, string theMountPoint, Node theNode, bool theIsImportedFromArq5)
		{
			this.DiskIdentifier = theDiskIdentifier;
			this.Name = theName;
			this.MountPoint = theMountPoint;
			this.Node = theNode;
			this.IsImportedFromArq5 = theIsImportedFromArq5;
		}
		public SnapshotVolume(JToken theJSON)
		{
			this.DiskIdentifier = theJSON["diskIdentifier"].Value<string>();
			this.Name = theJSON["name"].Value<string>();
			this.MountPoint = theJSON["mountPoint"].Value<string>();
			this.Node = new Node(theJSON["node"] as JObject);
			this.IsImportedFromArq5 = theJSON["isImportedFromArq5"].Value<bool>();
		}

		public Dictionary<string, object> ToJSON()
		{
			Dictionary<string, object> ret = new Dictionary<string, object>() {
				{ "name", this.Name },
				{ "diskIdentifier", this.DiskIdentifier },
				{ "mountPoint", this.MountPoint },
				{ "node", this.Node.ToJSON() },
				{ "isImportedFromArq5", this.IsImportedFromArq5 }
			};
			return ret;
		}

		/// <summary>
		/// Compares all five fields, with the strings and the node checked through
		/// Objects.AreEqual.
		/// </summary>
		public override bool Equals(object obj)
		{
			SnapshotVolume other = obj as SnapshotVolume;
			if (other == null) {
				return false;
			}
			if (!Objects.AreEqual(this.DiskIdentifier, other.DiskIdentifier)) {
				return false;
			}
			if (!Objects.AreEqual(this.Name, other.Name)) {
				return false;
			}
			if (!Objects.AreEqual(this.MountPoint, other.MountPoint)) {
				return false;
			}
			if (!Objects.AreEqual(this.Node, other.Node)) {
				return false;
			}
			if (this.IsImportedFromArq5 != other.IsImportedFromArq5) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Hashes on DiskIdentifier alone, which is the first field Equals compares.
		/// </summary>
		public override int GetHashCode()
		{
			return this.DiskIdentifier.GetHashCode();
		}
	}
}
