/*
 * Callbacks a committer uses to check retry policy and pause requests, post status, track total
 * and transferred byte counts, forward bucket head blob key changes and report each
 * BucketCommitter's outcome.
 */
using System;
using Selrinor;

namespace Selrinor {
    public interface CommitterDelegate
    {
        bool CommitterShouldRetryOnTransientError();
        bool CommitterPauseRequested(ref bool isPauseRequested, ref string pauseReason, ref FError error);
        bool CommitterAddedToTotal(UInt64 length, ref FError error);
        bool CommitterStatusMessageDidChange(string theMessage, ref FError error);
        /// <summary>
        /// The HTTP throttle is passed by ref, so an implementation can replace the caller's
        /// throttle object.
        /// </summary>
        bool CommitterAddedToTransferred(UInt64 theLength, bool theNotifyImmediate, ref HTTPThrottle theHTTPThrottle, ref FError error);
        void CommitterSubtractedFromTransferred(UInt64 theLength);

        void HeadBlobKeyDidChange(Bucket theBucket, BlobKey oldHeadBlobKey, BlobKey headBlobKey, bool isRewrite);
        void HeadBlobKeyWasDeletedForBucket(Bucket theBucket);

        void BucketCommitterDidSucceed(BucketCommitter theBucketCommitter);
        void BucketCommitterDidFail(BucketCommitter theBucketCommitter, FError error);
    }
}
