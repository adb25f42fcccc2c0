/*
 * Accepts one S3ObjectMetadata per call and reports failure through the ref FError.
 */
namespace Selrinor {
    public interface S3Receiver {
        bool ReceiveS3ObjectMetadata(S3ObjectMetadata md, ref FError error);
    }
}
