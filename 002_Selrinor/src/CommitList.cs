using System;
using System.Collections.Generic;
using System.Reflection;

namespace Selrinor
{
	/// <summary>
	/// The chain of backup records from a head, newest first, following each record's parent.
	/// A parent that can't be found ends the chain and sets HadMissingBlobs. Index counts the
	/// records taken so far from the newest end.
	/// </summary>
	public class CommitList
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private List<BlobKeyCommitPair> pairs = new List<BlobKeyCommitPair>();
		private int index = 0;
		private bool hadMissingBlobs = false;

		public static CommitList NewCommitList(BlobKey theHeadBlobKey, Repo theRepo, ref FError error)
		{
			return new CommitList().Init(theHeadBlobKey, theRepo, ref error);
		}

		private CommitList()
		{
		}

		private CommitList Init(BlobKey theHeadBlobKey, Repo theRepo, ref FError error)
		{
			HashSet<BlobKey> seen = new HashSet<BlobKey>();
			BlobKey blobKey = theHeadBlobKey;
			while (blobKey != null && seen.Add(blobKey)) {
				FError commitError = null;
				Commit commit = theRepo.GetCommit(blobKey, ref commitError);
				if (commit == null) {
					if (commitError.IsErrorWithDomainAndCode(theRepo.GetErrorDomain(), (int)RepoErrorCode.RepoBlobNotFound) && pairs.Count > 0) {
						log.Warn("backup record " + blobKey + " is missing; ending the list there");
						hadMissingBlobs = true;
						break;
					}
					error = commitError;
					return null;
				}
				pairs.Add(new BlobKeyCommitPair(blobKey, commit));
				blobKey = commit.ParentCommitBlobKey;
			}
			return this;
		}

		public int Count {
			get { return pairs.Count; }
		}

		public int Index {
			get { return index; }
		}

		public bool HadMissingBlobs {
			get { return hadMissingBlobs; }
		}

		public void IncrementIndex()
		{
			index++;
		}

		public void DecrementIndex()
		{
			index--;
		}

		public BlobKey NewestBlobKey {
			get { return pairs.Count == 0 ? null : pairs[0].BlobKey; }
		}

		public Commit OldestCommit {
			get { return pairs.Count == 0 ? null : pairs[pairs.Count - 1].Commit; }
		}

		public List<BlobKey> CommitBlobKeys {
			get { return pairs.ConvertAll(p => p.BlobKey); }
		}

		public BlobKey OldestBlobKey {
			get { return pairs.Count == 0 ? null : pairs[pairs.Count - 1].BlobKey; }
		}

		/// <summary>
		/// The keys of the records made from theFromUtc to theToUtc, both included, newest first.
		/// </summary>
		public List<BlobKey> ReverseChronoCommitBlobKeysBetweenUtcDates(DateTime theFromUtc, DateTime theToUtc)
		{
			return pairs.FindAll(p => p.Commit.CreationDateUtc >= theFromUtc && p.Commit.CreationDateUtc <= theToUtc).ConvertAll(p => p.BlobKey);
		}

		/// <summary>
		/// The newest record made after theEarlierUtc and no later than theLaterUtc, or null.
		/// </summary>
		public BlobKey NewestCommitBlobKeyBetweenUtcDates(DateTime theEarlierUtc, DateTime theLaterUtc, ref Commit outCommit)
		{
			foreach (BlobKeyCommitPair pair in pairs) {
				if (pair.Commit.CreationDateUtc > theEarlierUtc && pair.Commit.CreationDateUtc <= theLaterUtc) {
					outCommit = pair.Commit;
					return pair.BlobKey;
				}
			}
			return null;
		}

		/// <summary>
		/// Ends the list before theBlobKey, as if that record were missing.
		/// </summary>
		public void DropCommitBlobKeyAndAllOlder(BlobKey theBlobKey)
		{
			int i = pairs.FindIndex(p => p.BlobKey.Equals(theBlobKey));
			if (i >= 0) {
				pairs.RemoveRange(i, pairs.Count - i);
				hadMissingBlobs = true;
				index = Math.Min(index, pairs.Count);
			}
		}

		public BlobKeyCommitPair GetBlobKeyCommitPairAtIndex(int theIndex)
		{
			return pairs[theIndex];
		}

		public override string ToString()
		{
			return "<CommitList: " + pairs.Count + " records, index " + index + (hadMissingBlobs ? ", missing blobs" : "") + ">";
		}
	}
}
