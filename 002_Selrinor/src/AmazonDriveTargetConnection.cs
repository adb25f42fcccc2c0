/*
 * Implements the target-connection operations for one target by forwarding nearly every call to a
 * BaseTargetConnection built over an AmazonDriveRemoteFS for that same target. GetObjectsBySHA1 is
 * the one method with logic of its own. It builds the objects prefix for a computer, lists the
 * objects stored under it, and keys their metadata by SHA1, accepting both the flat and the
 * two-level object path layouts. Failures come back as null or false, with details in the ref
 * FError argument.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
	public class AmazonDriveTargetConnection : TargetConnection
	{
		/// <summary>
		/// Logger for this class; GetObjectsBySHA1 uses it to report object paths it skips or
		/// cannot add.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private AmazonDriveRemoteFS amazonDriveRemoteFS;
		private BaseTargetConnection baseTargetConnection;

		/// <summary>
		/// Both helpers are built from the same target, and the base connection is given this exact
		/// remote file system instance, so every forwarded call reaches the target through it.
		/// </summary>
		public AmazonDriveTargetConnection(Target theTarget)
		{
			amazonDriveRemoteFS = new AmazonDriveRemoteFS(theTarget);
			baseTargetConnection = new BaseTargetConnection(theTarget, amazonDriveRemoteFS);
		}

		public List<string> GetComputerUUIDs(TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.GetComputerUUIDs(theTCD, ref error);
		}

		public byte[] GetComputerInfo(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.GetComputerInfo(theComputerUUID, theTCD, ref error);
		}

		public bool SaveComputerInfo(byte[] theData, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.SaveComputerInfo(theData, theComputerUUID, theTCD, ref error);
		}

		public List<string> GetBucketUUIDs(string theComputerUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.GetBucketUUIDs(theComputerUUID, theIsDeleted, theTCD, ref error);
		}

		public byte[] GetBucketPlistData(string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.GetBucketPlistData(theComputerUUID, theBucketUUID, theIsDeleted, theTCD, ref error);
		}

		public bool SaveBucketPlistData(byte[] theData, string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.SaveBucketPlistData(theData, theComputerUUID, theBucketUUID, theIsDeleted, theTCD, ref error);
		}

		public bool DeleteBucketPlistData(string theComputerUUID, string theBucketUUID, bool theIsDeleted, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.DeleteBucketPlistData(theComputerUUID, theBucketUUID, theIsDeleted, theTCD, ref error);
		}

		public bool SetSaltData(byte[] theSaltData, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.SetSaltData(theSaltData, theComputerUUID, theTCD, ref error);
		}

		public byte[] GetSaltData(string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.GetSaltData(theComputerUUID, theTCD, ref error);
		}

		public ulong? FreeBytesAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.FreeBytesAtPath(thePath, theTCD, ref error);
		}

		public Dictionary<string, S3ObjectMetadata> GetObjectsBySHA1(Uri theEndpoint, bool isGlacier, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error)
		{
		  // The prefix is the endpoint path, an optional glacier/ segment, then the computer UUID
		  // and objects/. Example: endpoint path /arq, glacier, computer ABC gives
		  // /arq/glacier/ABC/objects/.
		  string objectsPrefix = Uris.GetPath(theEndpoint) + "/" + (isGlacier ? "glacier/" : "") + theComputerUUID + "/objects/";
		  List<S3ObjectMetadata> matchingEntries = baseTargetConnection.GetObjectsWithPrefix(objectsPrefix, theTCD, ref error);
		  // A null listing means the lookup failed; the null is passed on, with whatever error the
		  // callee left in error.
		  if (matchingEntries == null)
		  {
			return null;
		  }
		  Dictionary<string, S3ObjectMetadata> map = new Dictionary<string, S3ObjectMetadata>();
		  foreach (S3ObjectMetadata md in matchingEntries)
		  {
			string[] comps = Strings.GetPathComponents(md.Path);
			// Only the final path component decides the layout. Forty characters is a whole SHA1
			// name; 38 is the tail of one whose first two characters are the parent folder's name.
			string last = comps[comps.Length - 1];
			try
			{
			  if (last.Length == 40)
			  {
				  // e.g. path is /CUID/objects/da8fa02262f095b8bf171c9f119e454e981bce95
				  map.Add(last, md);
			  }
			  else if (last.Length == 38)
			  {
				  // (for back compat) e.g. path is /CUID/objects/da/8fa02262f095b8bf171c9f119e454e981bce95
				  string c1 = comps[comps.Length - 2];
				  // c2 is the same component as last; putting the two-character folder name in
				  // front restores the full 40-character SHA1 used as the key.
				  string c2 = comps[comps.Length - 1];
				  string sha1 = c1 + c2;
				  map.Add(sha1, md);
			  }
			  else
			  {
				  // Any other length is logged, and that object is left out of the map.
				  log.Warn("unexpected last path component " + last + " of path " + md.Path);
			  }
			}
			catch (ArgumentException e)
			{
			  // Dictionary.Add throws ArgumentException when the SHA1 is already a key, as happens
			  // when one object appears in both layouts. The first entry found stays, and the loop
			  // goes on.
			  log.Debug("exception adding " + md.Path + ": " + e);
			}
		  }
		  return map;
		}

		public List<string> GetPathsWithPrefix(string thePrefix, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.GetPathsWithPrefix(thePrefix, theTCD, ref error);
		}

		public bool RemoveItemAtPath(string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.RemoveItemAtPath(thePath, theTCD, ref error);
		}

		public bool FileExistsAtPath(ref bool exists, string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.FileExistsAtPath(ref exists, thePath, theTCD, ref error);
		}

		public bool FileExistsAtPath(ref bool exists, string thePath, ref ulong dataSize, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.FileExistsAtPath(ref exists, thePath, ref dataSize, theTCD, ref error);
		}

		public bool Write(byte[] theData, string thePath, DataTransferDelegate theDTD, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.Write(theData, thePath, theDTD, theTCD, ref error);
		}

		public byte[] GetContentsOfFile(string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.GetContentsOfFile(thePath, theTCD, ref error);
		}

		public bool IsObjectRestoredAtPath(ref bool restored, string thePath, TargetConnectionDelegate theTCD, ref FError error)
		{
			// Forwards under a different name, IsObjectRestored, with the restored flag passed
			// through by reference.
			return baseTargetConnection.IsObjectRestored(ref restored, thePath, theTCD, ref error);
		}

		public bool RestoreObject(string thePath, uint theDays, ref bool alreadyRestoredOrRestoring, TargetConnectionDelegate theTCD, ref FError error)
		{
			return baseTargetConnection.RestoreObject(thePath, theDays, ref alreadyRestoredOrRestoring, theTCD, ref error);
		}
	}
}
