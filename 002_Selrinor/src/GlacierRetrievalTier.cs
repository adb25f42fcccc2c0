/*
 * Speed tiers for a restore request, passed to ItemFS.RestoreObject with a day count.
 */
namespace Selrinor {
    public enum GlacierRetrievalTier {
        Bulk,
        Standard,
        Expedited
    }
}
