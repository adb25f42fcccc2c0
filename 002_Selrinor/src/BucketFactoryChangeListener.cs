/*
 * Declares callbacks that receive a Bucket after it is saved or deleted.
 */
namespace Selrinor {
    public interface BucketFactoryChangeListener {
        void BucketWasSaved(Bucket theBucket);
        void BucketWasDeleted(Bucket theBucket);
    }
}
