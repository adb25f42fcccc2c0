/*
 * The program's own attribute bit flags. Each value is a distinct power of two, so several can be
 * combined in one int. WinFileManager.GetFileAttributes maps System.IO attributes onto these bits.
 */
using System.IO;

namespace Selrinor
{
    public class WinFile
    {
        public enum Attributes
        {
            Archive = 1,
            Compressed = 2,
            Device = 4,
            Directory = 8,
            Encrypted = 16,
            Hidden = 32,
            IntegrityStream = 64,
            Normal = 128,
            NoScrubData = 256,
            NotContentIndexed = 512,
            Offline = 1024,
            ReadOnly = 2048,
            ReparsePoint = 4096,
            SparseFile = 8192,
            System = 16384,
            Temporary = 32768
        }
    }
}
