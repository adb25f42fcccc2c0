/*
 * Callbacks a restorer uses to report progress: status text, bytes requested and transferred
 * against their totals, the end of requesting, and per-path error messages, the last with no error
 * return.
 */
using System;
using Selrinor;

namespace Selrinor
{
    public interface RestorerDelegate
    {
        bool RestorerMessageDidChange(string theMsg, ref FError error);
        bool RestorerBytesRequestedDidChange(UInt64 theRequested, ref FError error);
        bool RestorerTotalBytesToRequestDidChange(UInt64 theMaxRequested, ref FError error);
        bool RestorerDidFinishRequesting(ref FError error);
        bool RestorerBytesTransferredDidChange(UInt64 theTransferred, ref FError error);
        bool RestorerTotalBytesToTransferDidChange(UInt64 theMaxTransferred, ref FError error);
        void RestorerErrorMessageDidOccurForPath(string theErrorMessage, string thePath);
    }
}
