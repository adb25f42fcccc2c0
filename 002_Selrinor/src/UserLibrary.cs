/*
 * Resolves the "Arq" folder under machine-wide or per-user roaming application data, depending on
 * a static flag, and returns it converted to a Unix-style path.
 */
using System;
using System.IO;

namespace Selrinor
{
    public class UserLibrary
    {
        /// <summary>
        /// Static and process-wide; it must be set before the first GetArqUserLibraryPath call,
        /// which the controller uses for logging setup.
        /// </summary>
        public static bool UsePerUserFolder {
            get
            {
                return usePerUserFolder;
            }

            set
            {
                usePerUserFolder = value;
            }
        }

        public UserLibrary()
        {
        }

        public static string GetArqUserLibraryPath()
        {
            string arqUserLibraryPath;
            string appDataDir;

            appDataDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

            if (usePerUserFolder)
            {
                appDataDir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            }

            arqUserLibraryPath = Path.Combine(appDataDir, "Arq");
            FError error = null;
            // A failed conversion throws an Exception with the error text instead of returning
            // null.
            string arqUserLibraryUnixPath = Strings.GetUnixPathForWindowsPath(arqUserLibraryPath, ref error);
            if (arqUserLibraryUnixPath == null)
            {
                throw new Exception(error.ToString());
            }
            return arqUserLibraryUnixPath;
        }

        private static bool usePerUserFolder = false;
    }
}
