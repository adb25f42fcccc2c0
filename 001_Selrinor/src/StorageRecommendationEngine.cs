using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrinor
{
	/// <summary>
	/// Advice for a premium storage location from the stored sizes of its backup sets: within the
	/// included 1 TB, or which budgets would bring the total back under it. Sets that are inactive
	/// here or stale are not budgeted; their size is left as it is.
	/// </summary>
	public static class StorageRecommendationEngine
	{
		private const ulong INCLUDED_BYTES = 1000000000000UL;
		private const double BYTES_PER_GB = 1000000000.0;

		public static StorageRecommendation GetRecommendation(List<BackupSetStorageInfo> theBackupSets)
		{
			ulong total = 0;
			foreach (BackupSetStorageInfo bs in theBackupSets) {
				total += bs.StoredSize;
			}
			StorageRecommendation ret = new StorageRecommendation();
			if (total <= INCLUDED_BYTES) {
				ret.Type = StorageRecommendationType.WithinLimit;
				ret.Title = "Within included storage";
				ret.Message = ByteSize.GetDescriptionForSize(total) + " of " + ByteSize.GetDescriptionForSize(INCLUDED_BYTES) + " used.";
				return ret;
			}

			List<BackupSetStorageInfo> active = theBackupSets.Where(bs => bs.IsThisComputer || (!bs.IsInactiveOnThisComputer && !bs.IsStale)).ToList();
			ulong activeTotal = 0;
			foreach (BackupSetStorageInfo bs in active) {
				activeTotal += bs.StoredSize;
			}
			ulong otherTotal = total - activeTotal;
			string over = ByteSize.GetDescriptionForSize(total - INCLUDED_BYTES);
			if (active.Count == 0 || otherTotal >= INCLUDED_BYTES) {
				ret.Type = StorageRecommendationType.OverLimitNoActiveSets;
				ret.Title = "Over included storage by " + over;
				ret.Message = "Inactive and stale backup sets use " + ByteSize.GetDescriptionForSize(otherTotal) + ". Delete backup sets you no longer need to get back under the included storage.";
				return ret;
			}

			double availableGB = Math.Floor((INCLUDED_BYTES - otherTotal) / BYTES_PER_GB);
			if (active.Count == 1 && active[0].IsThisComputer) {
				ret.Type = StorageRecommendationType.SingleSetOverLimit;
				ret.Title = "Over included storage by " + over;
				ret.Message = "Set a storage budget of " + availableGB + " GB for this computer's backup set to stay within the included storage.";
				ret.ActionButtonTitle = "Set Budget...";
				ret.SuggestedBudgetGB = Math.Max(1, availableGB);
				return ret;
			}

			// The room left is shared among the active sets in proportion to their stored size.
			ret.Type = StorageRecommendationType.MultipleActiveOverLimit;
			ret.Title = "Over included storage by " + over;
			ret.SuggestedBudgetsByUUID = new Dictionary<string, double>();
			foreach (BackupSetStorageInfo bs in active) {
				double share = activeTotal == 0 ? availableGB / active.Count : availableGB * bs.StoredSize / activeTotal;
				ret.SuggestedBudgetsByUUID[bs.BackupSetUUID] = Math.Max(1, Math.Floor(share));
			}
			ret.Message = "Set storage budgets for the " + active.Count + " active backup sets, totalling " + availableGB + " GB, to stay within the included storage.";
			ret.ActionButtonTitle = "Set Budgets...";
			return ret;
		}
	}
}
