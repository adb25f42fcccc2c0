/*
 * Implements ItemFS for S3 by passing listing, reads, uploads, removals and restores to one
 * S3Service built in the constructor. Directory operations are answered locally with made-up items
 * and no request. Its answers to CanRemoveDirectoriesAtomically and UsesFolderIds make RemoteFS
 * delete directory contents file by file and build directory items from paths.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
	/// <summary>
	/// Item file system over S3Service, for AWS and S3-compatible targets. The first path
	/// component is the S3 bucket; S3 has no real directories.
	/// </summary>
	public class S3ItemFS : ItemFS
	{
		private Uri endpoint;
		private S3Service s3;
		private bool useS3IA;

		public S3ItemFS(Target theTarget, string theSecret)
		{
			// Requests are signed for the endpoint's AWS region, or us-east-1 for any other host.
			AWSRegion region = AWSRegion.GetAWSRegionWithS3Endpoint(theTarget.Endpoint);
			if (region == null) {
				region = AWSRegion.USEast1;
			}
			S3AuthorizationProvider sap = S3AuthorizationProviderFactory.GetProvider(theTarget.Endpoint, theTarget.Endpoint.UserInfo, theSecret, theTarget.AWSRequestSignatureVersion, region.RegionName);
			string portString = theTarget.Endpoint.IsDefaultPort ? "" : ":" + theTarget.Endpoint.Port;
			endpoint = new Uri(theTarget.Endpoint.Scheme + "://" + theTarget.Endpoint.Host + portString);
			s3 = new S3Service(sap, endpoint);
			// The flag is passed to every upload in CreateOrOverwriteFileItemAtomically.
			useS3IA = theTarget.UseS3IA;
		}

		public string GetErrorDomain() {
			return "S3ItemFSErrorDomain";
		}

		public string GetItemFSDescription() {
			return "s3:" + endpoint.ToString();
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

		public Item GetRootDirectoryItem(TargetConnectionDelegate theTCD, ref FError error) {
			// The root is made locally, without a request.
			return new Item() { Name = "/", IsDirectory = true };
		}

		public Dictionary<string, Item> GetItemsByName(Item theDirectoryItem, string theDirectoryPath, TargetConnectionDelegate theTCD, ref bool duplicatesWereMerged, ref FError error) {
			return s3.GetItemsByName(theDirectoryItem, theDirectoryPath, theTCD, ref duplicatesWereMerged, ref error);
		}

		public Item CreateDirectory(string theName, Item theDirectoryItem, string thePath, TargetConnectionDelegate theTCD, ref FError error) {
			// Nothing is sent to S3; the item only lets RemoteFS cache the directory, and files
			// created under it are uploaded by their full path.
			return new Item() { Name = theName, IsDirectory = true };
		}

		public bool RemoveDirectory(Item theItem, Item theParentDirectoryItem, string theItemPath, TargetConnectionDelegate theTCD, ref FError error) {
			// Succeeds without a request; RemoteFS has already removed each file under the
			// directory, because CanRemoveDirectoriesAtomically is false.
			return true;
		}

		public bool GetContentsOfRangeOfFileItem(Item theItem, long offset, long length, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			return s3.GetContentsOfRangeOfFileItem(theItem, offset, length, theFullPath, theOutBuffer, theDTD, theTCD, ref error);
		}

		public Item CreateOrOverwriteFileItemAtomically(MemoryStream stream, long offset, long length, string theName, Item theDirectoryItem, Item theExistingItem, string theFullPath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error) {
			// S3 is addressed by the full path, so the directory and existing items are not
			// needed; an upload to an existing key replaces it.
			return s3.CreateFile(stream, offset, length, theFullPath, useS3IA, theDTD, theTCD, ref error);
		}

		public bool MoveItem(Item theItem, string theNewName, Item theFromDirectoryItem, string theFromDir, Item theToDirectoryItem, string theToDir, TargetConnectionDelegate theTCD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "MoveItem not implemented");
			return false;
		}

		public bool RemoveFileItem(Item theItem, string theFullPath, TargetConnectionDelegate theTCD, ref FError error) {
			return s3.RemoveFile(theFullPath, theTCD, ref error);
		}

		public ulong? GetFreeBytes(string thePath, TargetConnectionDelegate theTCD, ref FError error) {
			// No capacity limit is reported for S3.
			return ulong.MaxValue;
		}

		public bool RestoreObject(string thePath, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error) {
			return s3.RestoreObject(thePath, theDays, theTier, ref alreadyRestoredOrRestoring, theTCD, ref error);
		}

		public bool RemoveItemById(string theItemId, TargetConnectionDelegate theTCD, ref FError error) {
			error = new FError(GetErrorDomain(), -1, "RemoveItemById not implemented");
			return false;
		}
	}
}
