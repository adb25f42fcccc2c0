using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrinor
{
	/// <summary>
	/// One row of a backup record's (or v5 commit's) browse tree: the item in this record and the
	/// same-named item in the previous record, either as a v7 Node or as a v5 Arq5Node / tree blob
	/// key. The text properties are the tree list's columns.
	/// </summary>
	public class DisplayNode
	{
		public DisplayNode(string theName, bool theBackupRecordIsComplete, bool theIsInitialBackupRecord, string theDiskIdentifier, string theRelativePath, bool theDeleted,
			Node theNode, Node thePreviousNode, BlobKey theArq5TreeBlobKey, BlobKey thePreviousArq5TreeBlobKey, Arq5Node theArq5Node, Arq5Node thePreviousArq5Node)
		{
			Name = theName;
			BackupRecordIsComplete = theBackupRecordIsComplete;
			IsInitialBackupRecord = theIsInitialBackupRecord;
			DiskIdentifier = theDiskIdentifier;
			RelativePath = theRelativePath;
			Deleted = theDeleted;
			Node = theNode;
			PreviousNode = thePreviousNode;
			Arq5TreeBlobKey = theArq5TreeBlobKey;
			PreviousArq5TreeBlobKey = thePreviousArq5TreeBlobKey;
			Arq5Node = theArq5Node;
			PreviousArq5Node = thePreviousArq5Node;
		}

		public string Name { get; private set; }
		public bool BackupRecordIsComplete { get; private set; }
		public bool IsInitialBackupRecord { get; private set; }
		public string DiskIdentifier { get; private set; }
		public string RelativePath { get; private set; }
		public bool Deleted { get; private set; }
		public Node Node { get; private set; }
		public Node PreviousNode { get; private set; }
		public BlobKey Arq5TreeBlobKey { get; private set; }
		public BlobKey PreviousArq5TreeBlobKey { get; private set; }
		public Arq5Node Arq5Node { get; private set; }
		public Arq5Node PreviousArq5Node { get; private set; }
		/// <summary>Null until the children are loaded (by the controller's ChildrenGetter).</summary>
		public List<DisplayNode> Children { get; set; }

		/// <summary>True when the item is only in the previous record.</summary>
		private bool IsGone
		{
			get { return Deleted || (Node == null && Arq5Node == null && Arq5TreeBlobKey == null); }
		}

		private bool HasPrevious
		{
			get { return PreviousNode != null || PreviousArq5Node != null || PreviousArq5TreeBlobKey != null; }
		}

		/// <summary>A folder in this record, or, for an item only in the previous record, a folder there.</summary>
		public bool IsLeaf
		{
			get
			{
				if (Node != null || Arq5Node != null || Arq5TreeBlobKey != null) {
					return !((Node != null && Node.IsTree) || Arq5TreeBlobKey != null || (Arq5Node != null && Arq5Node.IsTree));
				}
				return !((PreviousNode != null && PreviousNode.IsTree) || PreviousArq5TreeBlobKey != null || (PreviousArq5Node != null && PreviousArq5Node.IsTree));
			}
		}

		public string ChangeDescription
		{
			get
			{
				if (IsGone) {
					return "deleted";
				}
				if (IsInitialBackupRecord) {
					return "";
				}
				if (!HasPrevious) {
					return "added";
				}
				return IsModified() ? "modified" : "";
			}
		}

		/// <summary>The tooltip of the Change column.</summary>
		public string Tooltip
		{
			get
			{
				string change = ChangeDescription;
				string ret;
				if (change.Equals("deleted")) {
					ret = "Not in this backup record; it was in the previous one.";
				} else if (change.Equals("added")) {
					ret = "New since the previous backup record.";
				} else if (change.Equals("modified")) {
					ret = "Changed since the previous backup record.";
				} else if (IsInitialBackupRecord) {
					ret = "First backup record: there is no previous one to compare with.";
				} else {
					ret = "Unchanged since the previous backup record.";
				}
				if (!BackupRecordIsComplete) {
					ret += " This backup record is incomplete.";
				}
				return ret;
			}
		}

		public string LastModifiedDescription
		{
			get
			{
				long? seconds = null;
				if (Node != null) {
					seconds = Node.ModificationTime_sec;
				} else if (Arq5Node != null) {
					seconds = Arq5Node.Mtime_sec;
				} else if (PreviousNode != null) {
					seconds = PreviousNode.ModificationTime_sec;
				} else if (PreviousArq5Node != null) {
					seconds = PreviousArq5Node.Mtime_sec;
				}
				if (!seconds.HasValue || seconds.Value == 0) {
					return "";
				}
				return Dates.UtcDateWithTimeIntervalSince1970(seconds.Value).ToLocalTime().ToString("g");
			}
		}

		public string ItemSize
		{
			get
			{
				Node node = Node ?? (IsGone ? PreviousNode : null);
				if (node != null) {
					return ByteSize.GetDescriptionForSize(node.ItemSize);
				}
				Arq5Node arq5Node = Arq5Node ?? (IsGone ? PreviousArq5Node : null);
				if (arq5Node != null && !arq5Node.IsTree) {
					return ByteSize.GetDescriptionForSize(arq5Node.UncompressedDataSize);
				}
				return "";
			}
		}

		public string CountOfFilesDescription
		{
			get
			{
				Node node = Node ?? (IsGone ? PreviousNode : null);
				if (node == null || !node.IsTree) {
					return "";
				}
				return node.ContainedFilesCount.ToString("N0");
			}
		}

		/// <summary>
		/// A folder changed when its tree changed; a file when its data, size or modification time
		/// changed.
		/// </summary>
		private bool IsModified()
		{
			if (Node != null && PreviousNode != null) {
				if (Node.IsTree != PreviousNode.IsTree) {
					return true;
				}
				if (Node.IsTree) {
					return !object.Equals(Node.TreeBlobLoc, PreviousNode.TreeBlobLoc);
				}
				return Node.ItemSize != PreviousNode.ItemSize
					|| Node.ModificationTime_sec != PreviousNode.ModificationTime_sec
					|| Node.ModificationTime_nsec != PreviousNode.ModificationTime_nsec
					|| !Node.DataBlobLocs.SequenceEqual(PreviousNode.DataBlobLocs);
			}
			if (Arq5TreeBlobKey != null || PreviousArq5TreeBlobKey != null) {
				return !object.Equals(Arq5TreeBlobKey, PreviousArq5TreeBlobKey);
			}
			if (Arq5Node != null && PreviousArq5Node != null) {
				return Arq5Node.UncompressedDataSize != PreviousArq5Node.UncompressedDataSize
					|| Arq5Node.Mtime_sec != PreviousArq5Node.Mtime_sec
					|| !Arq5Node.DataBlobKeys.SequenceEqual(PreviousArq5Node.DataBlobKeys);
			}
			// The previous record held the item in the other format (v5 against v7).
			return true;
		}
	}
}
