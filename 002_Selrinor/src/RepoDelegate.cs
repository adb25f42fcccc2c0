/*
 * Told of head blob key changes, with the old and new keys, or of its deletion.
 */
namespace Selrinor {
    public interface RepoDelegate {
        void RepoHeadBlobKeyDidChange(Repo theRepo, BlobKey theFromBlobKey, BlobKey theToBlobKey, bool rewrite);
        void RepoHeadBlobKeyWasDeleted(Repo theRepo);
    }
}
