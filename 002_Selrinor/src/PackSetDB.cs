/*
 * Disposable store mapping pack ids to their index entries. It inserts entries per pack, looks
 * them up by SHA-1 string, deletes by pack id, lists every pack id, and finds one pack below a
 * size limit.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;

namespace Selrinor {
    public interface PackSetDB : IDisposable {
        HashSet<PackId> GetPackIds(ref FError error);
        PackId GetFirstPackIdWithPackSizeBelow(ulong theMaxSize, ref FError error);
        /// <summary>
        /// The answer comes back through the ref contains flag, separate from the bool return.
        /// </summary>
        bool ContainsPackId(ref bool contains, PackId thePackId, ref FError error);
        bool InsertPackIndexEntries(PackId thePackId, List<PackIndexEntry> thePIEs, ref FError error);
        bool DeletePackId(PackId thePackId, ref FError error);
        PackIndexEntry GetPackIndexEntryForSHA1(string theSHA1, ref FError error);
    }
}
