/*
 * Collects S3ObjectMetadata entries in arrival order into the list exposed by Objects;
 * ReceiveS3ObjectMetadata always reports success and keeps duplicates and nulls.
 */
namespace Selrinor
{
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;

    public class S3ObjectReceiver : S3Receiver
    {
        private List<S3ObjectMetadata> objects = new List<S3ObjectMetadata>();

        public bool ReceiveS3ObjectMetadata(S3ObjectMetadata md, ref FError error)
        {
            this.objects.Add(md);
            return true;
        }

        public List<S3ObjectMetadata> Objects =>
            this.objects;
    }
}
