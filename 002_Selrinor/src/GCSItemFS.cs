/*
 * Presents Google Cloud Storage as a hierarchical file system for the ItemFS interface, handing
 * most listings and all object transfers to one GoogleCloudStorage instance built from the same
 * credentials. Paths inside an objects folder under a UUID-shaped segment get special handling.
 * Listing that folder yields 256 synthetic two-hex-digit subdirectories. Each file path inside one
 * of them is folded by Translate into a single flat object name before any request. Directory
 * creation and removal send no request and only report success.
 */
using System.Security.Cryptography;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using log4net;

namespace Selrinor
{
	public class GCSItemFS : ItemFS
	{
		/// <summary>
		/// Matches exactly /&lt;project&gt;/&lt;bucket&gt;/&lt;UUID-shaped segment&gt;/objects;
		/// such a directory is listed without any request.
		/// </summary>
		private static string OBJECTS_DIR_REGEX = "^/[^/]+/[^/]+/\\S{8}-\\S{4}-\\S{4}-\\S{4}-\\S{12}/objects$";
		/// <summary>
		/// Matches one level below that, where the last segment is any two non-space characters,
		/// e.g. /p/b/&lt;uuid&gt;/objects/3f.
		/// </summary>
		private static string OBJECTS_SUBDIR_REGEX = "^/[^/]+/[^/]+/\\S{8}-\\S{4}-\\S{4}-\\S{4}-\\S{12}/objects/\\S{2}$";
		/// <summary>
		/// Captures the objects prefix, the two-character subdirectory and a 38-character file
		/// name, so that Translate can join the last two into one segment.
		/// </summary>
		private static string OBJECTS_FILE_REGEX = "^(/[^/]+/[^/]+/\\S{8}-\\S{4}-\\S{4}-\\S{4}-\\S{12}/objects/)(\\S{2})/([^/]{38})$";
		private string emailAddress;
		private string projectNumber;
		private string refreshToken;
		private GoogleCloudStorage gcs;

		public static string GetErrorDomain() {
			return "GCSItemFSErrorDomain";
		}
		
		public GCSItemFS(string theEmailAddress, string theProjectNumber, string theRefreshToken) {
			this.emailAddress = theEmailAddress;
			this.projectNumber = theProjectNumber;
			this.refreshToken = theRefreshToken;
			this.gcs = new GoogleCloudStorage(emailAddress, projectNumber, refreshToken);
		}
		
		public string GetItemFSDescription() {
			return "gcs:" + emailAddress;
		}
		public bool CanRemoveDirectoriesAtomically() {
			return false;
		}
		public bool UsesFolderIds() {
			return false;
		}
		
		public bool EnforcesUniqueFilenames() {
			return true;
		}
		/// <summary>
		/// Folds a two-level object path into the flat name stored in the bucket:
		/// /p/b/&lt;uuid&gt;/objects/ab/&lt;38 chars&gt; becomes /p/b/&lt;uuid&gt;/objects/ab&lt;38
		/// chars&gt;, a 40-character final segment. Paths that do not match are returned unchanged,
		/// so only file operations inside objects subdirectories are affected.
		/// </summary>
		private string Translate(string theFullPath) {
			Match match = Regex.Match(theFullPath, OBJECTS_FILE_REGEX);
			if (match.Success) {
				return match.Groups[1].Value + match.Groups[2].Value + match.Groups[3].Value;
			}
			return theFullPath;
		}
		/// <summary>
		/// Built locally without a request; theTCD is unused and error is never set.
		/// </summary>
		public Item GetRootDirectoryItem(TargetConnectionDelegate theTCD, ref FError error) {
			return new Item() { Name = "/", IsDirectory = true };
		}
		public Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error) {
			Dictionary<string, Item> subItems = null;
			// An objects directory always lists 00 through ff as directories, whether or not any
			// object exists with that prefix.
			if (Regex.IsMatch(theDirectoryPath, OBJECTS_DIR_REGEX)) {
				Dictionary<string, Item> dict = new Dictionary<string, Item>();
				for (int i = 0x00; i <= 0xff; i++) {
					Item item = new Item();
					item.Name = string.Format("{0:x2}", i);
					item.IsDirectory = true;
					dict.Add(item.Name, item);
				}
				subItems = dict;
			} else if (Regex.IsMatch(theDirectoryPath, OBJECTS_SUBDIR_REGEX)) {
				// The path has no trailing slash here, so the lister's prefix ends in the two
				// characters and matches the flat 40-character names that Translate creates,
				// rather than a folder.
				GCSLister lister = new GCSLister(emailAddress, refreshToken, theDirectoryPath);
				Dictionary<string, Item> dict = lister.GetItemsByName(theTCD, ref error);
				if (dict == null) {
					return null;
				}
				Dictionary<string, Item> newDict = new Dictionary<string, Item>();
				foreach (Item item in dict.Values) {
					// Drops the two-character prefix so names match the ones the caller used, e.g.
					// ab1234... listed in subdirectory ab becomes 1234...; Add throws if two
					// stripped names collide.
					item.Name = item.Name.Substring(2);
					newDict.Add(item.Name, item);
				}
				subItems = newDict;
			} else {
				// Root, project, bucket and ordinary folder levels; only this branch can set
				// duplicatesWereMerged.
				subItems = gcs.GetItemsByName(theDirectoryItem, theDirectoryPath, theTCD, ref duplicatesWereMerged, ref error);
			}
			return subItems;
		}
		/// <summary>
		/// No request is sent, because directories exist only as name prefixes, which GCSLister
		/// reports through its delimiter listing. A new directory therefore appears in later
		/// listings only once an object exists under it.
		/// </summary>
		public Item CreateDirectory(string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
			return new Item() { Name = theName, IsDirectory = true };
		}
		/// <summary>
		/// Reports success without a request; objects under the path are not touched.
		/// </summary>
		public bool RemoveDirectory(Item theItem, Item theParentDirectoryItem, string theItemPath, TargetConnectionDelegate theTCD, ref FError error) {
			return true;
		}
		public bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			theFullPath = Translate(theFullPath);
			return gcs.GetContentsOfRangeOfFileAtPath(offset, length, theFullPath, theOutBuffer, theDTD, theTCD, ref error);
		}
		public Item CreateOrOverwriteFileItemAtomically(MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			// Translate runs first, so a file written as objects/ab/<38 chars> is stored under the
			// flat name.
			theFullPath = Translate(theFullPath);
			Item item1 = gcs.CreateOrOverwriteFileAtPath(stream, offset, length, theFullPath, theDTD, theTCD, ref error);
			if (item1 == null) {
				return null;
			}
			// The service reports the last segment of the flat name, which is 40 characters inside
			// objects directories. It is replaced with the caller's name so the item matches what
			// GetItemsByName returns for that subdirectory.
			item1.Name = theName;
			return item1;
		}
		public bool MoveItem(Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error) {
			error = new FError(GoogleCloudStorage.GetErrorDomain(), -1, "MoveItem not implemented");
			return false;
		}
		public bool RemoveFileItem(Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error) {
			theFullPath = Translate(theFullPath);
			return gcs.RemoveFileAtPath(theFullPath, theTCD, ref error);
		}
		public ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
			return new ulong?(ulong.MaxValue);
		}
		
		/// <summary>
		/// Takes no action, leaves alreadyRestoredOrRestoring unchanged and reports success.
		/// </summary>
		public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
			return true;
		}
		
		public bool RemoveItemById(string theItemId, TargetConnectionDelegate theTCD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "RemoveItemById not implemented");
			return false;
		}
	}
}
