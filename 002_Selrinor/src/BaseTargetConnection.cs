/*
 * Turns target-level requests, such as reading computer info, bucket plists or salt, into paths
 * under the target's endpoint path and runs them on a RemoteFS. Fixed-layout methods build paths
 * as prefix/computerUUID/name, with buckets kept under buckets or deletedbuckets; the rest pass
 * caller-supplied paths straight through. The listing methods keep only entries shaped like UUIDs.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Selrinor
{
	public class BaseTargetConnection
	{
		private Target target;
		/// <summary>
		/// The file system every method runs on; AmazonDriveTargetConnection supplies its
		/// AmazonDriveRemoteFS here.
		/// </summary>
		private RemoteFS remoteFS;
		private string pathPrefix;

		public BaseTargetConnection(Target theTarget, RemoteFS theRemoteFS)
		{
			target = theTarget;
			remoteFS = theRemoteFS;
			string thePath = Uris.GetPath(theTarget.Endpoint);
			// The root path becomes an empty prefix so built paths start with a single slash.
			// Endpoint / gives /ABC/computerinfo rather than //ABC/computerinfo, while /arq gives
			// /arq/ABC/computerinfo.
			if (thePath.Equals(@"/"))
			{
				pathPrefix = @"";
			}
			else
			{
				pathPrefix = thePath;
			}
		}

		public List<string> GetComputerUUIDs(TargetConnectionDelegate theTCD, ref FError error)
		{
			// Lists the endpoint path itself, not pathPrefix, and each returned entry is compared
			// whole against the UUID pattern.
			List<string> paths = remoteFS.GetContentsOfDirectory(Uris.GetPath(target.Endpoint), theTCD, ref error);
			if (paths == null)
			{
				return null;
			}
			List<string> ret = new List<string>();
			// \S matches any non-whitespace character, so the pattern checks the 8-4-4-4-12
			// grouping and lengths, not hex digits. Since ^ and $ anchor the whole name, any entry
			// with other grouping or with extra characters is dropped.
			Regex regex = new Regex(@"^(\S{8}-\S{4}-\S{4}-\S{4}-\S{12})$");
			foreach (string thePath in paths)
			{
				Match match = regex.Match(thePath);
				if (match.Success)
				{
				  ret.Add(thePath);
				}
			}
			return ret;
		}

		public byte[] GetComputerInfo(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
			string path = pathPrefix + @"/" + theComputerUUID + @"/computerinfo";
			return remoteFS.GetContentsOfFile(path, null, theTCD, ref error);
		}

		public bool SaveComputerInfo(byte[] theData, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
			string path = pathPrefix + @"/" + theComputerUUID + @"/computerinfo";
			return remoteFS.Write(theData, path, null, theTCD, ref error);
		}

		public List<string> GetBucketUUIDs(string theComputerUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
		{
			// theIsDeleted only switches the folder name; the UUID filter below is the same one
			// used for computers.
			string bucketsDirName = theIsDeleted ? "deletedbuckets" : "buckets";
			// Unlike the per-bucket paths below, this one ends with a slash and has no bucket
			// UUID, since it names the folder being listed.
			string path = pathPrefix + @"/" + theComputerUUID + @"/" + bucketsDirName + "/";
			List<string> paths = remoteFS.GetContentsOfDirectory(path, theTCD, ref error);
			if (paths == null)
			{
				return null;
			}
			List<string> ret = new List<string>();
			Regex regex = new Regex(@"^(\S{8}-\S{4}-\S{4}-\S{4}-\S{12})$");
			foreach (string thePath in paths)
			{
				if (regex.Match(thePath).Success)
				{
					ret.Add(thePath);
				}
			}

			return ret;
		}

		public byte[] GetBucketPlistData(string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
		{
			string bucketsDirName = theIsDeleted ? "deletedbuckets" : "buckets";
			string path = pathPrefix + @"/" + theComputerUUID + @"/" + bucketsDirName + @"/" + theBucketUUID;
			return remoteFS.GetContentsOfFile(path, null, theTCD, ref error);
		}

		public bool SaveBucketPlistData(byte[] theData, string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
		{
			string bucketsDirName = theIsDeleted ? "deletedbuckets" : "buckets";
			string path = pathPrefix + @"/" + theComputerUUID + @"/" + bucketsDirName + @"/" + theBucketUUID;
			return remoteFS.Write(theData, path, null, theTCD, ref error);
		}

		public bool DeleteBucketPlistData(string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
		{
			string bucketsDirName = theIsDeleted ? "deletedbuckets" : "buckets";
			string path = pathPrefix + @"/" + theComputerUUID + @"/" + bucketsDirName + @"/" + theBucketUUID;
			return remoteFS.Delete(path, theTCD, ref error);
		}

		public bool SetSaltData(byte[] theSaltData, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
			// The salt lives in a file named salt directly under the computer folder, next to
			// computerinfo.
			string path = pathPrefix + @"/" + theComputerUUID + @"/salt";
			return remoteFS.Write(theSaltData, path, null, theTCD, ref error);
		}

		public byte[] GetSaltData(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
			string path = pathPrefix + @"/" + theComputerUUID + @"/salt";
			return remoteFS.GetContentsOfFile(path, null, theTCD, ref error);
		}

		public ulong? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			  // From here on, paths come from the caller and are passed unchanged, so they must
			  // already include any endpoint prefix.
			  return remoteFS.FreeBytesAtPath(thePath, theTCD, ref error);
		}

		public List<string> GetPathsWithPrefix(string thePrefix, TargetConnectionDelegate theTCD, ref FError error)
		{
			return remoteFS.GetPathsOfObjectsAtPath(thePrefix, theTCD, ref error);
		}

		/// <summary>
		/// Returns full object metadata instead of the bare paths GetPathsWithPrefix yields;
		/// AmazonDriveTargetConnection.GetObjectsBySHA1 builds its SHA1 map from this list.
		/// </summary>
		public List<S3ObjectMetadata> GetObjectsWithPrefix(string thePrefix, TargetConnectionDelegate theTCD, ref FError error)
		{
			return remoteFS.GetObjectsAtPath(thePrefix, theTCD, ref error);
		}

		public bool RemoveItemAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			return remoteFS.Delete(thePath, theTCD, ref error);
		}

		public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			return remoteFS.FileExistsAtPath(ref exists, thePath, theTCD, ref error);
		}

		public bool FileExistsAtPath(ref bool exists, string thePath, ref ulong dataSize, TargetConnectionDelegate theTCD, ref FError error)
		{
			return remoteFS.FileExistsAtPath(ref exists, thePath, ref dataSize, theTCD, ref error);
		}

		public byte[] GetContentsOfFile(string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			return remoteFS.GetContentsOfFile(thePath, null, theTCD, ref error);
		}

		public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
		{
			// The fixed-path saves above pass null here, but this method forwards the caller's
			// DataTransferDelegate.
			return remoteFS.Write(theData, thePath, theDTD, theTCD, ref error);
		}

		public bool IsObjectRestored(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			return remoteFS.IsObjectRestored(ref restored, thePath, theTCD, ref error);
		}

		public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
		{
			return remoteFS.RestoreObject(thePath, theDays, ref alreadyRestoredOrRestoring, theTCD, ref error);
		}
	}
}
