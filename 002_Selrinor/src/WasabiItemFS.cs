/*
 * Presents a Wasabi bucket as an ItemFS. Most operations pass through to S3Service or S3Lister,
 * while the objects area is reshaped. Each objects directory appears to hold 256 two-hex-digit
 * subdirectories, and a file path objects/xx/name is stored as the single key objects/xxname, so
 * listings must strip the prefix that Translate joins on. Directory creation and removal succeed
 * without contacting the service.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Web;
using System.Xml.Serialization;

namespace Selrinor
{
	public class WasabiItemFS : ItemFS
	{
		Uri endpoint;
		S3Service s3;
		S3AuthorizationProvider sap;

		public WasabiItemFS (Target theTarget, string theSecret)
		{
			sap = S3AuthorizationProviderFactory.GetProvider (theTarget.Endpoint, theTarget.Endpoint.UserInfo, theSecret, theTarget.AWSRequestSignatureVersion, WasabiRegion.USEast1.RegionName);
			string portString = "";
			if (!theTarget.Endpoint.IsDefaultPort) {
				portString = ":" + theTarget.Endpoint.Port.ToString ();
			}
			endpoint = new Uri (theTarget.Endpoint.Scheme + "://" + theTarget.Endpoint.Host + portString);
			s3 = new S3Service (sap, endpoint);
		}

		#region ItemFS implementation

		public string GetErrorDomain ()
		{
			return "WasabiItemFSErrorDomain";
		}

		public string GetItemFSDescription ()
		{
			return "wasabi:" + endpoint.ToString ();
		}

		public bool CanRemoveDirectoriesAtomically ()
		{
			return false;
		}

		public bool UsesFolderIds ()
		{
			return false;
		}

		public bool EnforcesUniqueFilenames ()
		{
			return true;
		}

		public Item GetRootDirectoryItem (TargetConnectionDelegate theTCD, ref FError error)
		{
			return new Item ()
			{
				Name = "/",
				IsDirectory = true
			};
		}

		public Dictionary<string, Item> GetItemsByName (Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error)
		{
			Dictionary<string, Item> ret = null;
			// These match paths of the form /bucket/, then an optional glacier/, then a
			// UUID-shaped segment ending in /objects, or ending in /objects followed by two
			// characters.
			const string BARE_BUCKET_UUID_OBJECTS_DIR_RE_PATTERN = @"^/[^/]+/(glacier/)?\S{8}-\S{4}-\S{4}-\S{4}-\S{12}/objects$";
			const string BARE_BUCKET_UUID_OBJECTS_SUBDIR_RE_PATTERN = @"^/[^/]+/(glacier/)?\S{8}-\S{4}-\S{4}-\S{4}-\S{12}/objects/\S{2}$";
			if (System.Text.RegularExpressions.Regex.IsMatch (theDirectoryPath, BARE_BUCKET_UUID_OBJECTS_DIR_RE_PATTERN)) {
				// Always merge objects/## folders by returning them as simple directories.
				Dictionary<string, Item> d = new Dictionary<string, Item> ();
				// Produces "00" through "ff" without querying the service, so the objects
				// directory always lists all 256 entries.
				for (int i = 0; i < 256; i++) {
					Item subdirItem = new Item ();
					subdirItem.Name = String.Format ("{0:x2}", i);
					subdirItem.IsDirectory = true;
					d.Add (subdirItem.Name, subdirItem);
				}
				ret = d;
			} else if (System.Text.RegularExpressions.Regex.IsMatch (theDirectoryPath, BARE_BUCKET_UUID_OBJECTS_SUBDIR_RE_PATTERN)) {
				// Lists keys that begin with the subdirectory path, using "/" as the delimiter.
				S3Lister lister = new S3Lister (sap, endpoint, theDirectoryPath, "/");
				Dictionary<string, Item> names = lister.GetItemsByName (theTCD, ref error);
				if (names == null) {
					return null;
				}
				Dictionary<string, Item> d = new Dictionary<string, Item> ();
				foreach (Item item in names.Values) {
					// Drops the first two characters of each listed name, which undoes the join
					// Translate makes when writing. Duplicate results would make Add throw.
					item.Name = item.Name.Substring (2);
					d.Add (item.Name, item);
				}
				ret = d;
			} else {
				// Any other path is listed directly by S3Service.
				ret = s3.GetItemsByName (theDirectoryItem, theDirectoryPath, theTCD, ref duplicatesWereMerged, ref error);
			}
			return ret;
		}

		public Item CreateDirectory (string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			// Only builds an in-memory item, because nothing is created remotely.
			Item item = new Item ()
			{
				Name = theName,
				IsDirectory = true
			};
			return item;
		}
		public bool RemoveDirectory (Item theItem, Item theParentDirectoryItem, string theItemPath, TargetConnectionDelegate theTCD, ref FError error)
		{
			// Always merge objects/## folders by pretending they're already removed.
			return true;
		}
		public bool GetContentsOfRangeOfFileItem (Item theItem, long offset, long length, string theFullPath, System.IO.MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
		{
			// The path is translated first so the read uses the same key a write produced.
			theFullPath = Translate (theFullPath);
			return s3.GetContentsOfRangeOfFileItem (theItem, offset, length, theFullPath, theOutBuffer, theDTD, theTCD, ref error);
		}
		public Item CreateOrOverwriteFileItemAtomically (System.IO.MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
		{
			theFullPath = Translate (theFullPath);
			Item item = s3.CreateFile (stream, offset, length, theFullPath, false, theDTD, theTCD, ref error);
			if (item == null) {
				return null;
			}
			// The returned item would otherwise carry the translated key, so its name is reset to
			// the caller's name.
			item.Name = theName;
			return item;
		}
		public bool MoveItem (Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error)
		{
			// Moving is unsupported here, so the method returns false and sets error.
			error = new FError (GetErrorDomain (), -1, "MoveItem not implemented");
			return false;
		}
		/// <summary>
		/// Wasabi has no archive storage class, so there is nothing to restore.
		/// </summary>
		public bool RestoreObject (string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
		{
			return true;
		}
		public bool RemoveFileItem (Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error)
		{
			theFullPath = Translate (theFullPath);
			return s3.RemoveFile (theFullPath, theTCD, ref error);
		}
		public ulong? GetFreeBytes (string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			// Reports no free-space limit.
			return ulong.MaxValue;
		}
		public bool RemoveItemById (string theItemId, TargetConnectionDelegate theTCD, ref FError error)
		{
			error = new FError (GetErrorDomain (), -1, "RemoveItemById not implemented");
			return false;
		}
		#endregion
		/// <summary>
		/// Joins the two-character directory onto a 38-character file name. For example,
		/// ".../objects/ab/" plus 38 characters becomes ".../objects/ab" plus 38 characters. Any
		/// other path is returned unchanged.
		/// </summary>
		private string Translate (string theFullPath)
		{
			const string BARE_BUCKET_UUID_PACK_FILE_RE_PATTERN = @"^(/[^/]+/(glacier/)?\S{8}-\S{4}-\S{4}-\S{4}-\S{12}/objects/)(\S{2})/([^/]{38})$";
			System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match (theFullPath, BARE_BUCKET_UUID_PACK_FILE_RE_PATTERN);
			if (m.Success) {
				string dir = m.Groups [1].Value;
				string sha1Prefix = m.Groups [3].Value;
				string filename = m.Groups [4].Value;
				return dir + sha1Prefix + filename;
			}
			return theFullPath;
		}
	}
}
