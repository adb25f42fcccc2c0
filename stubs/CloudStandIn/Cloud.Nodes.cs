// Storage shared by the cloud stand-in's services, written for this project: NodeStore keeps
// id-addressed folders and files (Google Drive, Amazon Drive) as <id>.json (name, parent, kind,
// dates) and <id>.data (the bytes) in a folder; PathStore keeps path-addressed ones (Dropbox,
// Microsoft Graph) as plain folders and files. Sizes and hashes are computed from the bytes held.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public class NodeStore
	{
		private readonly string _dir;

		public NodeStore(string theDir, string theRootId)
		{
			_dir = theDir;
			Directory.CreateDirectory(_dir);
			if (Get(theRootId) == null) {
				Put(new JObject { ["id"] = theRootId, ["name"] = "", ["parent"] = null, ["folder"] = true, ["modified"] = DateTime.UtcNow });
			}
		}

		public JObject Get(string theId)
		{
			string file = Path.Combine(_dir, theId + ".json");
			lock (this) {
				return theId.IndexOfAny(new[] { '/', '\\' }) < 0 && File.Exists(file) ? JObject.Parse(File.ReadAllText(file)) : null;
			}
		}

		public void Put(JObject theNode)
		{
			lock (this) {
				File.WriteAllText(Path.Combine(_dir, (string)theNode["id"] + ".json"), theNode.ToString());
			}
		}

		public JObject Add(string theName, string theParentId, bool theIsFolder, byte[] theData)
		{
			JObject node = new JObject { ["id"] = Guid.NewGuid().ToString("N"), ["name"] = theName, ["parent"] = theParentId, ["folder"] = theIsFolder };
			if (theData != null) {
				SetData(node, theData);
			}
			node["modified"] = DateTime.UtcNow;
			Put(node);
			return node;
		}

		public byte[] Data(JObject theNode)
		{
			string file = Path.Combine(_dir, (string)theNode["id"] + ".data");
			return File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
		}

		public void SetData(JObject theNode, byte[] theData)
		{
			File.WriteAllBytes(Path.Combine(_dir, (string)theNode["id"] + ".data"), theData);
			theNode["modified"] = DateTime.UtcNow;
			Put(theNode);
		}

		public List<JObject> Children(string theParentId)
		{
			lock (this) {
				return Directory.GetFiles(_dir, "*.json").Select(f => JObject.Parse(File.ReadAllText(f)))
					.Where(n => (string)n["parent"] == theParentId).OrderBy(n => (string)n["name"], StringComparer.Ordinal).ToList();
			}
		}

		public long UsedBytes()
		{
			return Directory.GetFiles(_dir, "*.data").Sum(f => new FileInfo(f).Length);
		}

		public void Remove(JObject theNode)
		{
			foreach (JObject child in Children((string)theNode["id"])) {
				Remove(child);
			}
			lock (this) {
				File.Delete(Path.Combine(_dir, (string)theNode["id"] + ".json"));
				File.Delete(Path.Combine(_dir, (string)theNode["id"] + ".data"));
			}
		}

		public static string MD5Hex(byte[] theData)
		{
			using (MD5 md5 = MD5.Create()) {
				return string.Concat(md5.ComputeHash(theData).Select(b => b.ToString("x2")));
			}
		}
	}

	// Folders and files under a root folder; a service path "/a/b" is <root>/a/b.
	public class PathStore
	{
		public readonly string Root;

		public PathStore(string theRoot)
		{
			Root = theRoot;
			Directory.CreateDirectory(Root);
		}

		// The local path of a service path ("" or "/" is the root); null for one that leaves it.
		public string Local(string thePath)
		{
			string[] parts = (thePath ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
			if (parts.Any(p => p == "." || p == "..")) {
				return null;
			}
			return parts.Length == 0 ? Root : Path.Combine(Root, Path.Combine(parts));
		}

		public static string Normal(string thePath)
		{
			return "/" + string.Join("/", (thePath ?? "").Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries));
		}

		public long UsedBytes()
		{
			return Directory.GetFiles(Root, "*", SearchOption.AllDirectories).Sum(f => new FileInfo(f).Length);
		}

		// The entries of a folder, folders and files, by name.
		public static List<string> Entries(string theLocalDir)
		{
			return Directory.GetFileSystemEntries(theLocalDir).OrderBy(e => e, StringComparer.Ordinal).ToList();
		}
	}

	public partial class Cloud
	{
		public static string IsoDate(DateTime theDate)
		{
			return theDate.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffZ");
		}
	}
}
