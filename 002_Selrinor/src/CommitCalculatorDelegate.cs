/*
 * Callbacks for a commit calculator to poll for a pause, add upload bytes and post status text.
 */
using System;

namespace Selrinor {
    public interface CommitCalculatorDelegate
    {
        bool CommitCalculatorPauseRequested(ref bool pauseRequested, ref string pauseReason, ref FError error);
        bool CommitCalculatorAddedUploadBytes(UInt64 theSize, ref FError error);
        bool CommitCalculatorStatusMessageDidChange(string theMessage, ref FError error);
    }
}
