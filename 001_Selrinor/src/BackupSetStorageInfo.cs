/*
 * Plain data holder for one backup set's stored size, owning computer and last update time, plus a
 * staleness flag derived from that time.
 */
using System;

namespace Selrinor
{
    public class BackupSetStorageInfo
    {
        public string BackupSetUUID { get; set; }
        public string BackupName { get; set; }
        public string ComputerName { get; set; }
        public UInt64 StoredSize { get; set; }
        public DateTime? DateUpdated { get; set; }
        public bool IsThisComputer { get; set; }
        public bool IsInactiveOnThisComputer { get; set; }
        public bool IsStale
        {
            get
            {
                if (DateUpdated != null)
                {
                    // Strictly more than 30 days: an update 30.5 days ago is stale, one exactly 30
                    // days ago is not, and a null date is never stale.
                    return (DateTime.UtcNow - DateUpdated.Value).TotalDays > 30;
                }
                return false;
            }
        }
    }
}
