// A plain stand-in for the agent that the app talks to (the agent is not in this repository),
// written for this project: the files a storage location holds. A storage location is a folder
// (its own path for a folder location, a folder per bucket under the data dir for the others):
//   <planUUID>/backupset.json                                        name, encryption, plan JSON
//   <planUUID>/backupfolders/<folderUUID>/backupfolder.json          the folder's uuid and name
//   <planUUID>/backupfolders/<folderUUID>/backuprecords/NNNNN/NNNNNNN.backuprecord
//   <planUUID>/trees/<SHA-1>                                         one tree (Tree.cs JSON)
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Selrinor
{
	public static class BackupStore
	{
		public static JObject ReadSet(string theRoot, string thePlanUUID)
		{
			return ReadJSON(Path.Combine(theRoot, thePlanUUID, "backupset.json"));
		}

		public static void WriteSet(string theRoot, string thePlanUUID, JObject theSet)
		{
			WriteJSON(Path.Combine(theRoot, thePlanUUID, "backupset.json"), theSet);
		}

		public static List<string> SetUUIDs(string theRoot)
		{
			if (!Directory.Exists(theRoot)) {
				return new List<string>();
			}
			return Directory.GetDirectories(theRoot).Where(d => File.Exists(Path.Combine(d, "backupset.json"))).Select(d => Path.GetFileName(d)).ToList();
		}

		public static List<JObject> Folders(string theRoot, string thePlanUUID)
		{
			string dir = Path.Combine(theRoot, thePlanUUID, "backupfolders");
			if (!Directory.Exists(dir)) {
				return new List<JObject>();
			}
			return Directory.GetDirectories(dir).Select(d => ReadJSON(Path.Combine(d, "backupfolder.json"))).Where(f => f != null).ToList();
		}

		public static void WriteFolder(string theRoot, string thePlanUUID, JObject theFolder)
		{
			WriteJSON(Path.Combine(theRoot, thePlanUUID, "backupfolders", theFolder.Value<string>("uuid"), "backupfolder.json"), theFolder);
		}

		// The same layout as BackupRecord.RelativePathFor: seconds since 1970 as 12 digits, split 5/7.
		public static string RecordRelativePath(string thePlanUUID, string theFolderUUID, long theCreationSecs)
		{
			string ticks = theCreationSecs.ToString("D12");
			return "/" + thePlanUUID + "/backupfolders/" + theFolderUUID + "/backuprecords/" + ticks.Substring(0, 5) + "/" + ticks.Substring(5) + ".backuprecord";
		}

		public static string NativePath(string theRoot, string theRelativePath)
		{
			return Path.Combine(theRoot, theRelativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
		}

		// Newest first.
		public static List<JObject> Records(string theRoot, string thePlanUUID, string theFolderUUID)
		{
			string dir = Path.Combine(theRoot, thePlanUUID, "backupfolders", theFolderUUID, "backuprecords");
			if (!Directory.Exists(dir)) {
				return new List<JObject>();
			}
			return Directory.GetFiles(dir, "*.backuprecord", SearchOption.AllDirectories).Select(f => ReadJSON(f)).Where(r => r != null)
				.OrderByDescending(r => r.Value<double>("creationDate")).ToList();
		}

		public static JObject ReadRecord(string theRoot, string theRelativePath)
		{
			return ReadJSON(NativePath(theRoot, theRelativePath));
		}

		public static void WriteRecord(string theRoot, JObject theRecord)
		{
			WriteJSON(NativePath(theRoot, theRecord.Value<string>("relativePath")), theRecord);
		}

		public static bool DeleteRecord(string theRoot, string theRelativePath)
		{
			string path = NativePath(theRoot, theRelativePath);
			if (!File.Exists(path)) {
				return false;
			}
			File.Delete(path);
			return true;
		}

		// Stores a tree under the SHA-1 of its JSON and returns the node that points at it.
		public static JObject PutTree(string theRoot, string thePlanUUID, JObject theTree, JObject theDirNode)
		{
			byte[] data = Encoding.UTF8.GetBytes(theTree.ToString(Formatting.None));
			string sha1;
			using (SHA1 hasher = SHA1.Create()) {
				sha1 = Strings.HexStringWithBytes(hasher.ComputeHash(data));
			}
			string path = Path.Combine(theRoot, thePlanUUID, "trees", sha1);
			if (!File.Exists(path)) {
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllBytes(path, data);
			}
			theDirNode["isTree"] = true;
			theDirNode["treeBlobLoc"] = new JObject {
				["blobIdentifier"] = sha1, ["isPacked"] = false, ["isLargePack"] = false,
				["relativePath"] = "/" + thePlanUUID + "/trees/" + sha1, ["offset"] = 0, ["length"] = data.Length,
				["stretchEncryptionKey"] = false, ["compressionType"] = 0
			};
			return theDirNode;
		}

		public static JObject GetTree(string theRoot, string thePlanUUID, string theBlobIdentifier)
		{
			return ReadJSON(Path.Combine(theRoot, thePlanUUID, "trees", theBlobIdentifier));
		}

		// The tree blobs reachable from a node, e.g. to find the ones no record uses any more.
		public static void CollectTreeIds(string theRoot, string thePlanUUID, JObject theNode, HashSet<string> theIds)
		{
			if (theNode == null || !JObjects.BoolValue(theNode, "isTree")) {
				return;
			}
			string id = theNode["treeBlobLoc"].Value<string>("blobIdentifier");
			if (!theIds.Add(id)) {
				return;
			}
			JObject tree = GetTree(theRoot, thePlanUUID, id);
			if (tree != null) {
				foreach (JProperty child in ((JObject)tree["childNodesByName"]).Properties()) {
					CollectTreeIds(theRoot, thePlanUUID, child.Value as JObject, theIds);
				}
			}
		}

		public static JObject ReadJSON(string thePath)
		{
			if (!File.Exists(thePath)) {
				return null;
			}
			try {
				return JObject.Parse(File.ReadAllText(thePath, Encoding.UTF8));
			} catch (Exception) {
				return null;
			}
		}

		public static void WriteJSON(string thePath, JToken theJSON)
		{
			Directory.CreateDirectory(Path.GetDirectoryName(thePath));
			string temp = thePath + ".tmp";
			File.WriteAllText(temp, theJSON.ToString(Formatting.Indented), new UTF8Encoding(false));
			if (File.Exists(thePath)) {
				File.Delete(thePath);
			}
			File.Move(temp, thePath);
		}
	}
}
