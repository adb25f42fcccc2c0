/*
 * Local file helpers that take the program's slash-separated paths and pass the work to the
 * WinFileManager singleton. Each reports failure as a false return plus an FError.
 */
using System.IO;

namespace Selrinor
{
    public class Files
    {
        public static string GetErrorDomain() { return "FilesErrorDomain"; }

        #region public
        /// <summary>
        /// Checks only the parent of thePath, never the item itself. A parent that already exists
        /// as a directory is left alone. A parent that exists as a file fails with code -1. A
        /// missing parent is created together with any missing ancestors.
        /// </summary>
        public static bool EnsureParentPathExistsForPath(string thePath, ref FError error)
        {
            string parent = Strings.GetStringByDeletingLastPathComponent(thePath);
            bool isDir = false;
            if (WinFileManager.Instance.ItemExistsAtPath(parent, ref isDir))
            {
                if (!isDir)
                {
                    error = new FError(GetErrorDomain(), -1, parent + " already exists and is not a directory");
                    return false;
                }
            }
            else if (!WinFileManager.Instance.CreateDirectory(parent, true, ref error))
            {
                return false;
            }
            return true;
        }

        public static bool TouchFile(string thePath, ref FError error)
        {
            return WinFileManager.Instance.TouchFile(thePath, ref error);
        }
        #endregion
    }
}
