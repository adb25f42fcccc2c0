/*
 * Keeps an in-memory map from SHA1 to object metadata for one computer's S3 or Glacier objects,
 * backed by a local cache file. Init picks the storage prefix and loads the cache file unless a
 * reload is forced. When there is no usable file, it lists the target through GetObjectsBySHA1 and
 * rewrites the cache. Add updates the map and appends the same record to the file. The file holds
 * a 0xdead signature and a version number, followed by SHA1 and metadata pairs.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor
{
	public class TargetObjectSet
	{
		/// <summary>
		/// Cache files carrying any other version number are rejected on load and replaced from the
		/// target.
		/// </summary>
		private const int CURRENT_TARGET_OBJECT_SET_VERSION = 5;
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private Target target;
		private Bucket.StorageType storageType;
		private string computerUUID;
		private string glacierPrefix;
		private Dictionary<string, S3ObjectMetadata> s3ObjectMetadataBySHA1;

		public TargetObjectSet()
		{
		}

		public TargetObjectSet Init(Target theTarget, Bucket.StorageType theStorageType, string theComputerUUID, bool theForceReload, TargetConnectionDelegate theTCD, ref FError error)
		{
			target = theTarget;
			storageType = theStorageType;
			computerUUID = theComputerUUID;
			s3ObjectMetadataBySHA1 = new Dictionary<string, S3ObjectMetadata>();

			// Only S3 and S3Glacier are accepted; any other type fails with code -1 before
			// anything is loaded.
			if (storageType == Bucket.StorageType.S3)
			{
				glacierPrefix = "";
			}
			else if (storageType == Bucket.StorageType.S3Glacier)
			{
				glacierPrefix = "glacier/";
			}
			else
			{
				error = new FError(GetErrorDomain(), -1, "invalid storage type "+storageType);
				return null;
			}

			bool didLoad = false;
			if (!theForceReload && WinFileManager.Instance.ItemExistsAtPath(GetCachePath()))
			{
				FError e = null;
				didLoad = LoadFromCacheFile(ref e);
				// A cache file that fails to load is deleted, and a failure to delete is only
				// logged; the target listing below then rebuilds the file.
				if (!didLoad)
				{
					log.Info("failed to load TargetObjectSet from cache: "+e);
					if (!WinFileManager.Instance.RemoveItemAtPath(GetCachePath(), ref e))
					{
						log.Error("error removing broken cache file "+GetCachePath()+": "+e);
					}
				}
			}
			if (!didLoad)
			{
				if (!LoadFromTarget(theTCD, ref error))
				{
					return null;
				}
			}

			return this;
		}

		public string GetErrorDomain()
		{
			  return "TargetObjectSetErrorDomain";
		}

		public bool ContainsSHA1(string theSHA1, ref ulong dataSize)
		{
			bool ret = s3ObjectMetadataBySHA1.ContainsKey(theSHA1);
			if (ret)
			{
				// dataSize is written only on a hit; on a miss, the caller's value is left as it
				// was.
				dataSize = (ulong)s3ObjectMetadataBySHA1[theSHA1].Size;
			}
			return ret;
		}

		public void Add(string theSHA1, S3ObjectMetadata theMD)
		{
			// The map is updated first, so the entry is in memory even if the file append below
			// fails, which is only logged.
			s3ObjectMetadataBySHA1[theSHA1] = theMD;
			// Append to cache file.
			FError e = null;
			string winPath = Strings.GetWindowsPath(GetCachePath(), ref e);
			if (winPath == null)
			{
				log.Error("error getting windows path for "+GetCachePath()+": "+e.Description);
				return;
			}
			try
			{
				// FileMode.Append creates a missing file, but without the header, so the next load
				// fails the signature check and Init reloads from the target.
				using (FileStream s = new FileStream(winPath, FileMode.Append))
				{
					if (!StringIO.Write(theSHA1, s, ref e) || !theMD.Write(s, ref e))
					{
						log.Error("error appening to "+GetCachePath()+": "+e.Description);
					}
					s.Flush();
				}
			}
			catch (Exception ex)
			{
				log.Error("exception while writing to "+GetCachePath()+": "+ex.ToString());
			}
		}

		private bool LoadFromCacheFile(ref FError error)
		{
			log.Info("loading object SHA1s from cache");
			string path = GetCachePath();
			FileStream s = WinFileManager.Instance.CreateFileInputStream(path, ref error);
			if (s == null)
			{
				return false;
			}
			try
			{
				using (s)
				{
					s3ObjectMetadataBySHA1.Clear();
					uint sig = 0;
					if (!IntegerIO.ReadUInt32(ref sig, s, ref error))
					{
						return false;
					}
					if (sig != 0xdead)
					{
						error = new FError(GetErrorDomain(), -1, "invalid object set file == missing signature");
						return false;
					}
					uint version = 0;
					if (!IntegerIO.ReadUInt32(ref version, s, ref error))
					{
						return false;
					}
					if (version != CURRENT_TARGET_OBJECT_SET_VERSION)
					{
						error = new FError(GetErrorDomain(), -1, "unknown object set file version: "+version);
						return false;
					}
					// Records are read until StringIO.Read fails. Code -4 is taken as the normal
					// end of the file; any other failure rejects the whole file.
					while (true)
					{
						string sha1 = null;
						if (!StringIO.Read(ref sha1, s, ref error))
						{
							if (error.Code == -4)
							{
								// OK it's done.
								break;
							}
							return false;
						}
						S3ObjectMetadata md = new S3ObjectMetadata().Init(s, ref error);
						if (md == null)
						{
							return false;
						}
						if (sha1 == null)
						{
							log.Error("unexpected null sha1 in " + path);
							return false;
						}
						// A SHA1 repeated in the file makes Add throw, and the catch below turns
						// that into an error, so Init discards the file.
						s3ObjectMetadataBySHA1.Add(sha1, md);
					}
				}
				log.Debug("loaded "+s3ObjectMetadataBySHA1.Count+" object SHA1s from "+path);
			}
			catch (Exception ex)
			{
				error = new FError(GetErrorDomain(), -1, ex.Message);
				return false;
			}
			return true;
		}

		private bool LoadFromTarget(TargetConnectionDelegate theTCD, ref FError error)
		{
			log.Info("caching type-"+storageType+" object SHA1s from "+target.Endpoint);
			TargetConnection tc = TargetConnectionFactory.SharedFactory.NewConnection(target);
			Dictionary<string, S3ObjectMetadata> map = tc.GetObjectsBySHA1(target.Endpoint, storageType == Bucket.StorageType.S3Glacier, computerUUID, theTCD, ref error);
			if (map == null)
			{
				return false;
			}
			// The listed map replaces the current one entirely, then the cache file is rewritten
			// to match it.
			s3ObjectMetadataBySHA1 = map;
			log.Info("cached "+s3ObjectMetadataBySHA1.Count+" type-"+storageType+" object SHA1s");
			return RewriteCacheFile(ref error);
		}

		private bool RewriteCacheFile(ref FError error)
		{
			string path = GetCachePath();
			if (!Files.EnsureParentPathExistsForPath(path, ref error))
			{
				return false;
			}
			// Any existing file is removed first; if writing stops part way, the file on disk is
			// left incomplete.
			if (WinFileManager.Instance.ItemExistsAtPath(path) && !WinFileManager.Instance.RemoveItemAtPath(path, ref error))
			{
				return false;
			}
			FileStream s = WinFileManager.Instance.CreateFileOutputStream(path, false, ref error);
			if (s == null)
			{
				return false;
			}
			using (s)
			{
				if (!IntegerIO.WriteUInt32(0xdead, s, ref error))
				{
					return false;
				}
				if (!IntegerIO.WriteUInt32((uint)CURRENT_TARGET_OBJECT_SET_VERSION, s, ref error))
				{
					return false;
				}
				foreach (string sha1 in s3ObjectMetadataBySHA1.Keys)
				{
					if (!StringIO.Write(sha1, s, ref error))
					{
						return false;
					}
					S3ObjectMetadata md = s3ObjectMetadataBySHA1[sha1];
					if (!md.Write(s, ref error))
					{
						return false;
					}
				}
				try
				{
					s.Flush();
				}
				catch (Exception e)
				{
					error = new FError(GetErrorDomain(), -1, e.Message);
					return false;
				}
			}
			log.Debug("saved "+s3ObjectMetadataBySHA1.Count+" entries to "+path);
			return true;
		}

		private string GetCachePath()
		{
			// The path depends on the storage prefix and the computer UUID, so the S3 and Glacier
			// sets for one computer use separate files.
			return UserLibrary.GetArqUserLibraryPath() + @"/Cache/" + glacierPrefix + computerUUID + @"/targetobjectset_v2.dat";
		}
	}
}
