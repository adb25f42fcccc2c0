using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor
{
	/// <summary>
	/// One named set of packs of small objects at a target ("&lt;bucket UUID&gt;-trees" or
	/// "-blobs"). Where each object sits is kept in a local PackSetDB, filled from the packs'
	/// indexes; new objects collect in a PackBuilder that is written out as a pack when it is full
	/// and on Commit. Not thread-safe: SynchronousPackSet serializes the calls.
	/// </summary>
	public class PackSet : IDisposable
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Objects at least this big are stored singly, not in a pack.
		/// </summary>
		public const ulong MaxPackItemSizeBytes = 65536;
		/// <summary>
		/// A pack is written out once its builder holds this many bytes.
		/// </summary>
		public const ulong MaxPackFileSizeBytes = 10000000;

		private Fark fark;
		private Bucket.StorageType storageType;
		private string packSetName;
		private ObjectEncryptor objectEncryptor;
		private bool savePacksToCache;
		private PackSetActivityListener activityListener;
		private PackSetDB packSetDB;
		private PackBuilder packBuilder;

		public static PackSet NewPackSet(Fark theFark, Bucket.StorageType theStorageType, string thePackSetName, ObjectEncryptor theObjectEncryptor, bool theSavePacksToCache, PackSetActivityListener theActivityListener, ref FError error)
		{
			return new PackSet().Init(theFark, theStorageType, thePackSetName, theObjectEncryptor, theSavePacksToCache, theActivityListener, ref error);
		}

		private PackSet()
		{
		}

		private PackSet Init(Fark theFark, Bucket.StorageType theStorageType, string thePackSetName, ObjectEncryptor theObjectEncryptor, bool theSavePacksToCache, PackSetActivityListener theActivityListener, ref FError error)
		{
			fark = theFark;
			storageType = theStorageType;
			packSetName = thePackSetName;
			objectEncryptor = theObjectEncryptor;
			savePacksToCache = theSavePacksToCache;
			activityListener = theActivityListener;
			packSetDB = PackSetDBImpl.NewPackSetDBImpl(fark.TargetUUID, fark.ComputerUUID, packSetName, ref error);
			if (packSetDB == null) {
				return null;
			}
			if (!LoadPackIndexes(ref error)) {
				return null;
			}
			return this;
		}

		public string GetErrorDomain()
		{
			return "PackSetErrorDomain";
		}

		public string GetPackSetName()
		{
			return packSetName;
		}

		public Bucket.StorageType GetStorageType()
		{
			return storageType;
		}

		public bool ContainsBlobForSHA1(ref bool contains, string theSHA1, ref ulong dataSize, ref FError error)
		{
			contains = false;
			if (packBuilder != null && packBuilder.ContainsObjectForSHA1(theSHA1, ref dataSize)) {
				contains = true;
				return true;
			}
			FError lookupError = null;
			PackIndexEntry pie = packSetDB.GetPackIndexEntryForSHA1(theSHA1, ref lookupError);
			if (pie == null) {
				if (lookupError.Code != FError.ERROR_NOT_FOUND) {
					error = lookupError;
					return false;
				}
				return true;
			}
			contains = true;
			dataSize = pie.DataLength;
			return true;
		}

		public PackId GetPackIdForSHA1(string theSHA1, ref FError error)
		{
			PackIndexEntry pie = GetPackIndexEntry(theSHA1, ref error);
			return pie == null ? null : pie.PackId;
		}

		/// <summary>
		/// With retry set, a SHA1 missing from the local index makes it reload the packs' indexes
		/// from the target once before it gives up.
		/// </summary>
		public bool GetDataForSHA1(string theSHA1, bool retry, MemoryStream theOutBuffer, ref FError error)
		{
			if (packBuilder != null) {
				ulong size = 0;
				if (packBuilder.ContainsObjectForSHA1(theSHA1, ref size)) {
					return packBuilder.GetDataForSHA1(theSHA1, theOutBuffer, ref error);
				}
			}
			PackIndexEntry pie = GetPackIndexEntry(theSHA1, ref error);
			if (pie == null && retry && error.Code == (int)PackSetErrorCode.PackSetObjectNotFoundForSHA1) {
				log.Debug(packSetName + ": " + theSHA1 + " not found; reloading pack indexes");
				ReloadCache();
				pie = GetPackIndexEntry(theSHA1, ref error);
			}
			if (pie == null) {
				return false;
			}
			return fark.GetDataForPackIndexEntry(pie, storageType, theOutBuffer, ref error);
		}

		public bool PutDataForSHA1(MemoryStream stream, long offset, long length, string theSHA1, int theEncryptionVersion, ref FError error)
		{
			bool contains = false;
			ulong size = 0;
			if (!ContainsBlobForSHA1(ref contains, theSHA1, ref size, ref error)) {
				return false;
			}
			if (contains) {
				return true;
			}
			if (packBuilder == null) {
				// A partly filled pack is topped up: the builder starts with its objects and
				// replaces it when written.
				FError smallPackError = null;
				PackId sourcePackId = packSetDB.GetFirstPackIdWithPackSizeBelow(MaxPackFileSizeBytes / 2, ref smallPackError);
				if (sourcePackId == null) {
					packBuilder = new PackBuilder(fark, storageType, packSetName, savePacksToCache);
				} else {
					packBuilder = PackBuilder.NewPackBuilder(fark, storageType, packSetName, sourcePackId, objectEncryptor, savePacksToCache, ref error);
					if (packBuilder == null) {
						return false;
					}
				}
			}
			if (!packBuilder.AddData(stream, offset, length, theSHA1, theEncryptionVersion, ref error)) {
				return false;
			}
			if (packBuilder.Size >= MaxPackFileSizeBytes) {
				return Commit(ref error);
			}
			return true;
		}

		/// <summary>
		/// Writes out the pack being built, if it holds anything new.
		/// </summary>
		public bool Commit(ref FError error)
		{
			if (packBuilder == null) {
				return true;
			}
			if (packBuilder.IsModified) {
				if (activityListener != null) {
					activityListener.PackSetActivity("Writing pack for " + packSetName);
				}
				PackId sourcePackId = packBuilder.SourcePackId;
				PackId packId = packBuilder.Commit(ref error);
				if (packId == null) {
					return false;
				}
				if (sourcePackId != null && !sourcePackId.Equals(packId) && !packSetDB.DeletePackId(sourcePackId, ref error)) {
					return false;
				}
				if (!LoadPackIndex(packId, ref error)) {
					return false;
				}
				if (activityListener != null) {
					activityListener.PackSetActivityDidFinish();
				}
			}
			packBuilder.Dispose();
			packBuilder = null;
			return true;
		}

		public bool RestorePackForBlobWithSHA1(string theSHA1, uint theDays, GlacierRetrievalTier theTier, ref bool alreadyRestoredOrRestoring, ref FError error)
		{
			PackIndexEntry pie = GetPackIndexEntry(theSHA1, ref error);
			if (pie == null) {
				return false;
			}
			return fark.RestorePack(pie.PackId, theDays, theTier, storageType, ref alreadyRestoredOrRestoring, ref error);
		}

		/// <summary>
		/// Brings the local index in line with the packs now at the target. Failures are logged.
		/// </summary>
		public void ReloadCache()
		{
			FError error = null;
			if (!fark.ClearCachedPackIdsForPackSet(packSetName, storageType, ref error) || !LoadPackIndexes(ref error)) {
				log.Error(packSetName + ": failed to reload pack indexes: " + error);
			}
		}

		/// <summary>
		/// Merges the packs smaller than half the pack size into full-size packs, then removes the
		/// merged packs. Only packs in standard storage can be read back for this.
		/// </summary>
		public bool Consolidate(ref FError error)
		{
			if (!Commit(ref error)) {
				return false;
			}
			if (storageType != Bucket.StorageType.S3) {
				return true;
			}
			List<PackId> merged = new List<PackId>();
			Dictionary<PackId, List<PackIndexEntry>> mergedEntries = new Dictionary<PackId, List<PackIndexEntry>>();
			PackBuilder builder = new PackBuilder(fark, storageType, packSetName, savePacksToCache);
			try {
				while (true) {
					if (activityListener != null && activityListener.PackSetActivityListenerRequestsAbort()) {
						error = new FError(GetErrorDomain(), FError.ERROR_ABORT_REQUESTED, "abort requested");
						return false;
					}
					FError smallPackError = null;
					PackId smallPackId = packSetDB.GetFirstPackIdWithPackSizeBelow(MaxPackFileSizeBytes / 2, ref smallPackError);
					if (smallPackId == null) {
						break;
					}
					List<PackIndexEntry> entries = GetPackIndexEntries(smallPackId, ref error);
					if (entries == null) {
						return false;
					}
					foreach (PackIndexEntry pie in entries) {
						using (MemoryStream data = new MemoryStream()) {
							if (!fark.GetDataForPackIndexEntry(pie, storageType, data, ref error)
							    || !builder.AddData(data, 0, data.Length, pie.ObjectSHA1, objectEncryptor.EncryptionVersion, ref error)) {
								return false;
							}
						}
					}
					// Taken out of the local index so the next query finds the next small pack.
					if (!packSetDB.DeletePackId(smallPackId, ref error)) {
						return false;
					}
					merged.Add(smallPackId);
					mergedEntries[smallPackId] = entries;
					if (builder.Size >= MaxPackFileSizeBytes) {
						if (!WriteMergedPack(builder, merged, ref error)) {
							return false;
						}
						builder.Dispose();
						builder = new PackBuilder(fark, storageType, packSetName, savePacksToCache);
						merged.Clear();
					}
				}
				if (merged.Count == 1) {
					// A single small pack is left as it is.
					return packSetDB.InsertPackIndexEntries(merged[0], mergedEntries[merged[0]], ref error);
				}
				return merged.Count == 0 || WriteMergedPack(builder, merged, ref error);
			} finally {
				builder.Dispose();
			}
		}

		/// <summary>
		/// Replaces the pack holding theSHA1 with one holding its other objects.
		/// </summary>
		public bool DeleteBlobForSHA1(string theSHA1, ref FError error)
		{
			if (packBuilder != null) {
				ulong size = 0;
				if (packBuilder.ContainsObjectForSHA1(theSHA1, ref size)) {
					packBuilder.RemoveDataForSHA1(theSHA1);
					return true;
				}
			}
			PackIndexEntry pie = GetPackIndexEntry(theSHA1, ref error);
			if (pie == null) {
				return false;
			}
			List<PackIndexEntry> entries = GetPackIndexEntries(pie.PackId, ref error);
			if (entries == null) {
				return false;
			}
			using (PackBuilder builder = new PackBuilder(fark, storageType, packSetName, savePacksToCache)) {
				foreach (PackIndexEntry entry in entries) {
					if (entry.ObjectSHA1.Equals(theSHA1)) {
						continue;
					}
					using (MemoryStream data = new MemoryStream()) {
						if (!fark.GetDataForPackIndexEntry(entry, storageType, data, ref error)
						    || !builder.AddData(data, 0, data.Length, entry.ObjectSHA1, objectEncryptor.EncryptionVersion, ref error)) {
							return false;
						}
					}
				}
				if (!packSetDB.DeletePackId(pie.PackId, ref error)) {
					return false;
				}
				return WriteMergedPack(builder, new List<PackId>() { pie.PackId }, ref error);
			}
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (disposing) {
				if (packBuilder != null) {
					packBuilder.Dispose();
					packBuilder = null;
				}
				if (packSetDB != null) {
					packSetDB.Dispose();
					packSetDB = null;
				}
			}
		}

		/// <summary>
		/// Writes the builder's objects as a new pack (none if it is empty), indexes it, and
		/// deletes the replaced packs from the target.
		/// </summary>
		private bool WriteMergedPack(PackBuilder theBuilder, List<PackId> theReplacedPackIds, ref FError error)
		{
			PackId packId = null;
			if (theBuilder.IsModified) {
				packId = theBuilder.Commit(ref error);
				if (packId == null || !LoadPackIndex(packId, ref error)) {
					return false;
				}
			}
			foreach (PackId replaced in theReplacedPackIds) {
				if (replaced.Equals(packId)) {
					continue;
				}
				log.Info(packSetName + ": deleting replaced pack " + replaced);
				if (!fark.DeletePack(replaced, storageType, ref error) || !fark.DeleteIndex(replaced, ref error)) {
					return false;
				}
			}
			return true;
		}

		private PackIndexEntry GetPackIndexEntry(string theSHA1, ref FError error)
		{
			FError lookupError = null;
			PackIndexEntry pie = packSetDB.GetPackIndexEntryForSHA1(theSHA1, ref lookupError);
			if (pie == null) {
				error = lookupError.Code == FError.ERROR_NOT_FOUND
					? new FError(GetErrorDomain(), (int)PackSetErrorCode.PackSetObjectNotFoundForSHA1, "object " + theSHA1 + " not found in " + packSetName)
					: lookupError;
			}
			return pie;
		}

		private List<PackIndexEntry> GetPackIndexEntries(PackId thePackId, ref FError error)
		{
			using (MemoryStream indexData = new MemoryStream()) {
				if (!fark.GetIndexData(thePackId, indexData, ref error)) {
					if (error.Code != FError.ERROR_NOT_FOUND || storageType != Bucket.StorageType.S3
					    || !fark.RecreateIndex(thePackId, storageType, objectEncryptor, ref error)) {
						return null;
					}
					indexData.SetLength(0);
					if (!fark.GetIndexData(thePackId, indexData, ref error)) {
						return null;
					}
				}
				indexData.Position = 0;
				return PackIndex.ReadPackIndexEntries(thePackId, indexData, ref error);
			}
		}

		private bool LoadPackIndex(PackId thePackId, ref FError error)
		{
			List<PackIndexEntry> entries = GetPackIndexEntries(thePackId, ref error);
			return entries != null && packSetDB.InsertPackIndexEntries(thePackId, entries, ref error);
		}

		/// <summary>
		/// Indexes the packs at the target that the local index lacks and forgets the ones gone.
		/// </summary>
		private bool LoadPackIndexes(ref FError error)
		{
			FError listError = null;
			HashSet<PackId> remotePackIds = fark.GetPackIds(packSetName, storageType, ref listError);
			if (remotePackIds == null) {
				if (listError.Code != FError.ERROR_NOT_FOUND) {
					error = listError;
					return false;
				}
				remotePackIds = new HashSet<PackId>();
			}
			HashSet<PackId> localPackIds = packSetDB.GetPackIds(ref error);
			if (localPackIds == null) {
				return false;
			}
			foreach (PackId packId in localPackIds) {
				if (!remotePackIds.Contains(packId) && !packSetDB.DeletePackId(packId, ref error)) {
					return false;
				}
			}
			foreach (PackId packId in remotePackIds) {
				if (localPackIds.Contains(packId)) {
					continue;
				}
				if (activityListener != null) {
					activityListener.PackSetActivity("Loading index of pack " + packId.PackSHA1);
				}
				if (!LoadPackIndex(packId, ref error)) {
					return false;
				}
			}
			return true;
		}
	}
}
