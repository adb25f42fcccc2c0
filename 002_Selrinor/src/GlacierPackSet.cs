/*
 * Answers which Glacier pack index holds an object, and where within it, keyed by the object's
 * SHA1. Both lookup methods first call LoadPackIndexes. On its first successful call, that method
 * fetches every pack index of the packset from S3, reads all their entries and fills two maps: one
 * from SHA1 to entry, one from SHA1 to pack index. Later calls reuse those maps without any
 * request. A failed load stores nothing, so a later lookup tries the whole load again.
 */
using System.Collections.Generic;
using log4net;

namespace Selrinor {
    /// <summary>
    /// Read side of a packset whose packs are Glacier archives: the pack indexes stay in S3
    /// (under /bucket/computerUUID/packsets/name), and each maps object SHA1s to their place in a
    /// pack. All indexes are loaded on first lookup.
    /// </summary>
    public class GlacierPackSet {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        private Target target;
        private S3Service s3;
        private GlacierService glacier;
        private string vaultName;
        private string s3BucketName;
        private string computerUUID;
        private string packSetName;
        /// <summary>
        /// Both maps stay null until a load completes and are then assigned together. A non-null
        /// entriesBySHA1 therefore means packIndexesBySHA1 is set as well.
        /// </summary>
        private Dictionary<string, PackIndexEntry> entriesBySHA1;
        private Dictionary<string, GlacierPackIndex> packIndexesBySHA1;

        public GlacierPackSet(Target theTarget, S3Service theS3, GlacierService theGlacier, string theVaultName, string theS3BucketName, string theComputerUUID, string thePackSetName) {
            target = theTarget;
            s3 = theS3;
            glacier = theGlacier;
            vaultName = theVaultName;
            s3BucketName = theS3BucketName;
            computerUUID = theComputerUUID;
            packSetName = thePackSetName;
        }

        public string GetErrorDomain() {
            return "GlacierPackSetErrorDomain";
        }

        /// <summary>
        /// Returns null with error code -2 (not found) when no pack index lists the object.
        /// </summary>
        public GlacierPackIndex GetGlacierPackIndexForObjectSHA1(string theSHA1, TargetConnectionDelegate theTCD, ref FError error) {
            // If loading fails, null is returned with the loader's error left in place.
            if (!LoadPackIndexes(theTCD, ref error)) {
                return null;
            }
            GlacierPackIndex ret;
            if (!packIndexesBySHA1.TryGetValue(theSHA1, out ret)) {
                error = new FError(GetErrorDomain(), FError.ERROR_NOT_FOUND, "object " + theSHA1 + " not found in packset " + packSetName);
                return null;
            }
            return ret;
        }

        /// <summary>
        /// Uses the same loaded maps as the index lookup, so one load serves both kinds of
        /// question.
        /// </summary>
        public PackIndexEntry GetPackIndexEntry(string theSHA1, TargetConnectionDelegate theTCD, ref FError error) {
            if (!LoadPackIndexes(theTCD, ref error)) {
                return null;
            }
            PackIndexEntry ret;
            if (!entriesBySHA1.TryGetValue(theSHA1, out ret)) {
                error = new FError(GetErrorDomain(), FError.ERROR_NOT_FOUND, "object " + theSHA1 + " not found in packset " + packSetName);
                return null;
            }
            return ret;
        }

        private bool LoadPackIndexes(TargetConnectionDelegate theTCD, ref FError error) {
            // Only entriesBySHA1 is checked as the loaded flag, which is enough because the two
            // maps are published together.
            if (entriesBySHA1 != null) {
                return true;
            }
            // A null list ends the load and keeps the error that the call reported.
            List<GlacierPackIndex> indexes = GlacierPackIndex.GetGlacierPackIndexes(target, s3, s3BucketName, computerUUID, packSetName, theTCD, ref error);
            if (indexes == null) {
                return false;
            }
            // The maps are filled as locals and published only at the end. A failure partway
            // through one index's entries therefore leaves the fields null and never half-filled.
            Dictionary<string, PackIndexEntry> entries = new Dictionary<string, PackIndexEntry>();
            Dictionary<string, GlacierPackIndex> packIndexes = new Dictionary<string, GlacierPackIndex>();
            foreach (GlacierPackIndex index in indexes) {
                List<PackIndexEntry> pies = index.GetAllPackIndexEntries(theTCD, ref error);
                if (pies == null) {
                    return false;
                }
                foreach (PackIndexEntry pie in pies) {
                    // If two indexes list the same SHA1, the one later in the list wins in both
                    // maps, so the stored entry and its index always belong together.
                    entries[pie.ObjectSHA1] = pie;
                    packIndexes[pie.ObjectSHA1] = index;
                }
            }
            log.Debug("packset " + packSetName + ": loaded " + indexes.Count + " glacier pack indexes with " + entries.Count + " objects");
            entriesBySHA1 = entries;
            packIndexesBySHA1 = packIndexes;
            return true;
        }
    }
}
