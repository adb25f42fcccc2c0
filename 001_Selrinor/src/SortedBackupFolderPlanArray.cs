using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrinor
{
	/// <summary>
	/// A backup plan's folder plans keyed by backup folder UUID, listed in local path order
	/// (ignoring case) for the edit dialog's folder list.
	/// </summary>
	public class SortedBackupFolderPlanArray
	{
		private Dictionary<string, BackupFolderPlan> _bfpsByUUID = new Dictionary<string, BackupFolderPlan>();

		public List<BackupFolderPlan> SortedBackupFolderPlans()
		{
			return _bfpsByUUID.Values.OrderBy(bfp => bfp.LocalPath ?? "", StringComparer.OrdinalIgnoreCase).ToList();
		}

		public Dictionary<string, BackupFolderPlan> BackupFolderPlansByUUID()
		{
			return new Dictionary<string, BackupFolderPlan>(_bfpsByUUID);
		}

		public void SetBackupFolderPlans(Dictionary<string, BackupFolderPlan> theBFPsByUUID)
		{
			_bfpsByUUID = new Dictionary<string, BackupFolderPlan>(theBFPsByUUID);
		}

		/// <summary>Adds the folder plan, or replaces the one with the same backup folder UUID.</summary>
		public void UpdateBackupFolderPlan(BackupFolderPlan theBFP)
		{
			_bfpsByUUID[theBFP.BackupFolderUUID] = theBFP;
		}

		public void RemoveBackupFolderPlan(BackupFolderPlan theBFP)
		{
			_bfpsByUUID.Remove(theBFP.BackupFolderUUID);
		}

		public void RemoveAllObjects()
		{
			_bfpsByUUID.Clear();
		}
	}
}
