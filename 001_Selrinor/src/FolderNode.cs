/*
 * Describes one entry in a folder-selection tree, read from a JSON object and written back as a
 * dictionary. Only the location, title and flag fields take part in the JSON, while ParentNode,
 * Children, CheckedState, ShowHiddenFiles and TreeNode are left for the tree code to set. The JSON
 * constructor trims trailing line breaks from the title and appends any error message to it.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace Selrinor  {
	public class FolderNode {
		public FolderNode ParentNode { get; set; }
		
		public string DiskIdentifier { get; set; }
		public string MountPoint { get; set; }
		public string RelativePath { get; set; }
		public string Path { get; set; }
		public string Title { get; set; }
		public bool isDirectory { get; set; }
		public bool IsReparsePoint { get; set; }
		public bool IsCloudReparsePoint { get; set; }
		public List<FolderNode> Children { get; set; }
		public int CheckedState { get; set; }
		public bool ShowHiddenFiles { get; set; }
		
		public TreeNode TreeNode { get; set; }
		
		public FolderNode() {
		}
		public FolderNode(JObject json) {
			this.DiskIdentifier = JObjects.StringValue(json, "diskIdentifier");
			this.MountPoint = JObjects.StringValue(json, "mountPoint");
			this.RelativePath = JObjects.StringValue(json, "relativePath");
			this.Path = JObjects.StringValue(json, "path");
			
			this.Title = JObjects.StringValue(json, "title");
			// Multi-line titles break the UI.
			if (this.Title != null) {
				// Removes only trailing characters: "Docs\r\n" becomes "Docs", but a line break
				// inside the title stays.
				while (this.Title.EndsWith("\n") || this.Title.EndsWith("\r")) {
					this.Title = this.Title.Substring(0, this.Title.Length - 1);
				}
			}
			// Example: title "Docs" with error "Access denied" becomes "Docs (Access denied)"; a
			// null title gives " (Access denied)", because C# concatenates null as empty.
			if (JObjects.StringValue(json, "errorMessage") != null) {
				this.Title = this.Title + " (" + JObjects.StringValue(json, "errorMessage") + ")";
			}
			
			this.isDirectory = JObjects.BoolValue(json, "isDirectory");
			this.IsReparsePoint = JObjects.BoolValue(json, "isReparsePoint");
			this.IsCloudReparsePoint = JObjects.BoolValue(json, "isCloudReparsePoint");
		}
		/// <summary>
		/// Null strings are left out, so they don't appear as keys. The title written includes any
		/// appended error text, and errorMessage itself is not written.
		/// </summary>
		public Dictionary<string, object> ToJSON() {
			Dictionary<string, object> json = new Dictionary<string, object>();
			Dictionaries.SetIfNotNil(json, "diskIdentifier", this.DiskIdentifier);
			Dictionaries.SetIfNotNil(json, "mountPoint", this.MountPoint);
			Dictionaries.SetIfNotNil(json, "relativePath", this.RelativePath);
			Dictionaries.SetIfNotNil(json, "path", this.Path);
			Dictionaries.SetIfNotNil(json, "title", this.Title);
			// The three flags are always written, false included.
			json["isDirectory"] = this.isDirectory;
			json["isReparsePoint"] = this.IsReparsePoint;
			json["isCloudReparsePoint"] = this.IsCloudReparsePoint;
			return json;
		}
	}
}
