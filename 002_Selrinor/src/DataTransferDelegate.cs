/*
 * Declares upload and download byte-count callbacks returning a flag and FError, a failure notice,
 * and a throttle accessor.
 */
namespace Selrinor
{
    public interface DataTransferDelegate
    {
        bool DataTransferDidUploadBytes(ulong theCount, ref HTTPThrottle theHTTPThrottle, ref FError error);
        bool DataTransferDidDownloadBytes(ulong theCount, ref HTTPThrottle theHTTPThrottle, ref FError error);
        void DataTransferDidFail();
        HTTPThrottle DataTransferDelegateHTTPThrottle();
    }
}
