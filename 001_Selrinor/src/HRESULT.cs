using System;

namespace Selrinor
{
    /// <summary>
    /// HRESULT values for Windows file-access failures caused by other processes.
    /// </summary>
    public class HRESULT
    {
        public HRESULT()
        {
        }

        // 2147942432 0x80070020 ERROR_SHARING_VIOLATION The process cannot access the file because it is being used by another process.
        public static readonly UInt32 ERROR_SHARING_VIOLATION = 0x80070020;

        // 2147942433 0x80070021 ERROR_LOCK_VIOLATION The process cannot access the file because another process has locked a portion of the file.
        public static readonly UInt32 ERROR_LOCK_VIOLATION = 0x80070021;

    }
}
