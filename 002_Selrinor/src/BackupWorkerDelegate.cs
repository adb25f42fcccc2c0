/*
 * Callbacks reporting backup job status changes and a bucket's head blob key changing or being
 * deleted.
 */
using Selrinor;

namespace Selrinor
{
    public interface BackupWorkerDelegate
    {
        void BackupJobStatusDidChange(BackupJobStatus theStatus);
        void HeadBlobKeyDidChange(Bucket theBucket, BlobKey oldHeadBlobKey, BlobKey headBlobKey, bool isRewrite);

        void HeadBlobKeyWasDeletedForBucket(Bucket theBucket);
    }
}
