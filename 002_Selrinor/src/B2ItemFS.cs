/*
 * Implements the ItemFS contract for B2 by forwarding listing, ranged reads, whole-file writes and
 * file deletes to one B2 client. The client is built in the constructor from the target's key id
 * and the secret. Only path strings reach B2; the Item arguments are not used. The capability
 * methods tell callers three things: removing a directory is not atomic, items are addressed by
 * path and not by folder id, and names within a directory are unique.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;

namespace Selrinor
{
	/// <summary>
	/// Item filesystem over Backblaze B2. The target endpoint is b2://keyId@api.backblazeb2.com/
	/// bucketName, so paths take the form /bucketName/path. Folders exist only as name prefixes.
	/// </summary>
	public class B2ItemFS : ItemFS
	{
		/// <summary>
		/// Kept so the description string can show which key this filesystem uses; the same value
		/// is handed to the B2 client.
		/// </summary>
		private string keyId;
		private B2 b2;

		public B2ItemFS(Target theTarget, string theSecret) {
			// User info in a URI can be percent-encoded, so it is decoded before it is used as the
			// key id.
			keyId = HttpUtility.UrlDecode(theTarget.Endpoint.UserInfo);
			b2 = new B2(keyId, theSecret);
		}

		public string GetErrorDomain() {
			return "B2ItemFSErrorDomain";
		}

		public string GetItemFSDescription() {
			return "b2:" + keyId;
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
		/// The root is built locally, with no request and no item id, because B2 listings are
		/// addressed by path alone.
		/// </summary>
		public Item GetRootDirectoryItem(TargetConnectionDelegate theTCD, ref FError error) {
			return new Item() { Name = "/", IsDirectory = true };
		}
		public Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error) {
			// Only the path reaches B2, and duplicatesWereMerged is left as the caller set it.
			// Since EnforcesUniqueFilenames returns true, no merging is expected here.
			return b2.GetItemsByName(theDirectoryPath, theTCD, ref error);
		}
		/// <summary>
		/// A folder appears once a file is stored under it, so creating or removing one sends
		/// nothing.
		/// </summary>
		public Item CreateDirectory(string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
			return new Item() { Name = theName, IsDirectory = true };
		}
		public bool RemoveDirectory(Item theItem, Item theParentDirectoryItem, string theItemPath, TargetConnectionDelegate theTCD, ref FError error) {
			return true;
		}
		public bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			return b2.GetContentsOfRangeOfFile(theFullPath, offset, length, theOutBuffer, theDTD, theTCD, ref error);
		}
		public Item CreateOrOverwriteFileItemAtomically(MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			// The existing item and the directory item are not forwarded. B2 gets the stream slice
			// and the full path, and the Item it returns is passed back unchanged.
			return b2.CreateFile(stream, offset, length, theFullPath, theDTD, theTCD, ref error);
		}
		public bool MoveItem(Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "MoveItem not implemented");
			return false;
		}
		public bool RemoveFileItem(Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error) {
			// The delete is by full path only, so theItem can lack any id.
			return b2.RemoveFile(theFullPath, theTCD, ref error);
		}
		public ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
			// Bucket storage reports no quota.
			return ulong.MaxValue;
		}
		public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
			return true;
		}
		public bool RemoveItemById(string theItemId, TargetConnectionDelegate theTCD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "RemoveItemById not implemented");
			return false;
		}
	}
}
