/*
 * Appends text to a file whose path is converted to a Windows path on first use and then cached.
 */
using System;
using System.IO;

namespace Selrinor
{
    public class Writer
    {
        private string path;
        private string windowsPath;

        public Writer(string thePath)
        {
            path = thePath;
        }

        public string GetErrorDomain()
        {
            return "WriterErrorDomain";
        }

        public bool Print(string str, ref FError error)
        {
            // Conversion happens once; if it fails nothing is cached, so the next call tries
            // again.
            if (windowsPath == null)
            {
                windowsPath = Strings.GetWindowsPath(path, ref error);
                if (windowsPath == null)
                {
                    return false;
                }
            }
            try
            {
                // The second argument selects append mode; the file is opened and closed on each
                // call rather than held between writes.
                using (StreamWriter sw = new StreamWriter(windowsPath, true))
                {
                    sw.Write(str);
                    sw.Flush();
                }
            }
            catch (Exception ex)
            {
                error = new FError(GetErrorDomain(), -1, "failed to write to log " + windowsPath + ": " + ex.Message);
            }
            return true;
        }
    }
}
