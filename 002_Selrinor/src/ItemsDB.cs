/*
 * Routes item-catalog operations to one TargetItemsDB per target UUID. Each per-target method
 * takes syncLock, then gets or lazily creates that target's database through GetTargetItemsDB,
 * then forwards the call. Calls on one ItemsDB instance therefore run one at a time, even across
 * different targets. If a target's database cannot be opened, the caller gets a null or false
 * result with the ref FError set, and nothing is cached. Destroy is the only method that evicts a
 * target from the cache.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using log4net;
using System.Threading;

namespace Selrinor
{
	public class ItemsDB
	{
		public static ItemsDB SharedItemsDB {
			get {
				return sharedItemsDB;
			}
		}
		/// <summary>
		/// Created eagerly as the static shared instance. The public constructor allows other
		/// instances, but each has its own lock and cache, so they do not coordinate with this one.
		/// </summary>
		private static ItemsDB sharedItemsDB = new ItemsDB();

		public static string GetErrorDomain(){
			return "ItemsDBErrorDomain";
		}

		/// <summary>
		/// A null result can mean the target database failed to open (error set here), as well as
		/// whatever TargetItemsDB.GetItem returns.
		/// </summary>
		public Item GetItemAtPath(string thePath, string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return null;
				}
				return db.GetItem(thePath, ref error);
			}
		}
		public Dictionary<string, Item> GetItemsByName(string theDirectory, string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return null;
				}
				return db.GetItemsByName(theDirectory, ref error);
			}
		}
		public bool SetItemsByName(Dictionary<string, Item> theItemsByName, string theDirectory, string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return false;
				}
				return db.SetItemsByName(theItemsByName, theDirectory, ref error);
			}
		}
		public bool ClearItemsByNameInDirectory(string theDirectory, string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return false;
				}
				return db.ClearItemsByName(theDirectory, ref error);
			}
		}
		/// <summary>
		/// If the first destroy attempt fails, it retries once after a one-second pause. The second
		/// attempt's result and error are the ones reported.
		/// </summary>
		public bool Destroy(string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return false;
				}
				bool ret = db.Destroy(ref error);
				if(!ret){
					// retry once
					Thread.Sleep(1000);
					ret = db.Destroy(ref error);
				}
				// The cache entry is dropped even if both attempts failed. The next call for this
				// UUID then builds a fresh TargetItemsDB instead of reusing the destroyed one.
				targetItemsDBs.Remove(theTargetUUID);
				return ret;
			}
		}
		public bool AddItem(Item theItem, string theDirectory, string theTargetUUID, ref Item existingItem, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return false;
				}
				return db.AddItem(theItem, theDirectory, ref existingItem, ref error);
			}
		}
		public bool AddOrReplaceItem(Item theItem, string theDirectory, string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return false;
				}
				return db.AddOrReplaceItem(theItem, theDirectory, ref error);
			}
		}
		internal bool GetTotalSizeOfReferencedFilesInDirectory(string theTargetUUID, string theDirectory, ref ulong outSize, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return false;
				}
				return db.GetTotalSizeOfReferencedFilesInDirectory(theDirectory, ref outSize, ref error);
			}
		}
		public bool RemoveItem(string theItemName, string theDirectory, string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return false;
				}
				return db.RemoveItem(theItemName, theDirectory, ref error);
			}
		}
		public bool ClearReferenceCountsForTargetUUID(string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return false;
				}
				return db.ClearReferenceCounts(ref error);
			}
		}
		public bool SetReferenceCountOfFileAtPath(string path, string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return false;
				}
				return db.SetReferenceCountOfFileAtPath(path, ref error);
			}
		}
		public List<string> GetPathsOfUnreferencedFilesInDirectory(string dir, string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return null;
				}
				return db.GetPathsOfUnreferencedFilesInDirectory(dir, ref error);
			}
		}
		/// <summary>
		/// The return value reports only whether the query ran; the answer is in loaded. When the
		/// target database cannot be opened, loaded is left untouched.
		/// </summary>
		public bool CacheIsLoadedForDirectory(ref bool loaded, string theDirectory, string theTargetUUID, ref FError error){
			lock(syncLock) {
				TargetItemsDB db = GetTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return false;
				}
				return db.CacheIsLoadedForDirectory(ref loaded, theDirectory, ref error);
			}
		}
	
		public ItemsDB() {
		}
		
		/// <summary>
		/// Callers must hold syncLock, because this reads and mutates targetItemsDBs. A new
		/// database is cached only if creation succeeds, so a failed creation is tried again on the
		/// next call. A null theTargetUUID makes ContainsKey throw ArgumentNullException.
		/// </summary>
		private TargetItemsDB GetTargetItemsDB(string theTargetUUID, ref FError error){
			if(!targetItemsDBs.ContainsKey(theTargetUUID)){
				TargetItemsDB db = TargetItemsDB.NewTargetItemsDB(theTargetUUID, ref error);
				if(db == null){
					return null;
				}
				targetItemsDBs.Add(theTargetUUID, db);
			}
			return targetItemsDBs[theTargetUUID];
		}
		/// <summary>
		/// Every access to a cached TargetItemsDB through this instance happens under this lock, so
		/// no two threads enter one concurrently by that route.
		/// </summary>
		private readonly object syncLock = new object();
		/// <summary>
		/// Uses the default ordinal, case-sensitive key comparison, so UUIDs that differ only in
		/// letter case get separate databases.
		/// </summary>
		private Dictionary<string,TargetItemsDB> targetItemsDBs = new Dictionary<string,TargetItemsDB>();
	}
}
