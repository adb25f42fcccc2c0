/*
 * Converts paths between Windows form ("C:\dir") and the slash form the code stores ("/C/dir").
 * Conversion happens only where the platform separator is a backslash; elsewhere the path is
 * returned unchanged. The component helpers accept both slash kinds, except that appending a
 * trailing slash looks only at '/'. Failing conversions and hex parsing return null and set the
 * ref FError. The file also has hex, UUID and form-encoding helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Selrinor
{
    /// <summary>
    /// String helpers shared by the app and the agent: paths in the Unix-like form the code keeps
    /// ("/C/dir"), hex, UUIDs and URL form encoding.
    /// </summary>
    public static class Strings
    {
        // Where the platform's separator is '/', a path is already in both forms.
        private static bool WindowsPaths { get { return Path.DirectorySeparatorChar == '\\'; } }

        /// <summary>
        /// For example, "/C/dir/sub" becomes "C:\dir\sub", "/C" or "/C/" becomes "C:\", and
        /// "//server/share" becomes "\\server\share".
        /// </summary>
        public static string GetWindowsPath(string thePath, ref FError error)
        {
            if (thePath == null) {
                error = new FError("StringsErrorDomain", -1, "path is null");
                return null;
            }
            if (!WindowsPaths) {
                return thePath;
            }
            if (thePath.StartsWith("//")) {
                return thePath.Replace('/', '\\');
            }
            // This rejects "/", relative paths such as "dir", and a second character followed by
            // anything but '/', as in "/CD".
            if (thePath.Length < 2 || thePath[0] != '/' || !char.IsLetter(thePath[1]) || (thePath.Length > 2 && thePath[2] != '/')) {
                error = new FError("StringsErrorDomain", -1, "not an absolute path: " + thePath);
                return null;
            }
            return thePath[1] + ":\\" + (thePath.Length > 3 ? thePath.Substring(3).Replace('/', '\\') : "");
        }

        /// <summary>
        /// If conversion fails, the input comes back unchanged and the error is dropped. A null
        /// input returns null.
        /// </summary>
        public static string TryGetWindowsPath(string thePath)
        {
            FError error = null;
            string ret = GetWindowsPath(thePath, ref error);
            return ret ?? thePath;
        }

        public static string GetUnixPathForWindowsPath(string thePath, ref FError error)
        {
            if (thePath == null) {
                error = new FError("StringsErrorDomain", -1, "path is null");
                return null;
            }
            if (!WindowsPaths) {
                return thePath;
            }
            // UNC paths only have their backslashes swapped; a trailing slash is kept.
            if (thePath.StartsWith("\\\\")) {
                return thePath.Replace('\\', '/');
            }
            if (thePath.Length < 2 || thePath[1] != ':') {
                error = new FError("StringsErrorDomain", -1, "not an absolute Windows path: " + thePath);
                return null;
            }
            // For example, "C:\dir\" becomes "/C/dir", and "C:\" becomes "/C/", which trims to
            // "/C". The drive letter keeps its case.
            return GetStringByDeletingTrailingSlash("/" + thePath[0] + thePath.Substring(2).Replace('\\', '/'));
        }

        public static string GetStringByAppendingPathComponent(string thePath, string theComponent)
        {
            // A null or empty base returns the component as it is, even when the component is
            // null.
            if (string.IsNullOrEmpty(thePath)) {
                return theComponent;
            }
            // Exactly one '/' is placed between the two parts. For example, ("/C/dir/", "/file")
            // becomes "/C/dir/file".
            return GetStringByAppendingTrailingSlash(GetStringByDeletingTrailingSlash(thePath)) + (theComponent ?? "").TrimStart('/');
        }

        public static string GetLastPathComponent(string thePath)
        {
            string trimmed = GetStringByDeletingTrailingSlash(thePath);
            int index = trimmed.LastIndexOfAny(new char[] { '/', '\\' });
            // For example, "/C/dir/" gives "dir", "C:\a\b" gives "b", and "/" gives "".
            return index < 0 ? trimmed : trimmed.Substring(index + 1);
        }

        public static string GetStringByDeletingLastPathComponent(string thePath)
        {
            string trimmed = GetStringByDeletingTrailingSlash(thePath);
            int index = trimmed.LastIndexOfAny(new char[] { '/', '\\' });
            if (index < 0) {
                return "";
            }
            // Index 0 keeps the root: "/C" gives "/", "/C/dir" gives "/C", and "file" with no
            // separator gives "".
            return index == 0 ? trimmed.Substring(0, 1) : trimmed.Substring(0, index);
        }

        public static string GetStringByDeletingTrailingSlash(string thePath)
        {
            // The length check leaves a lone root intact, so "///" trims to "/" and never to "".
            while (thePath.Length > 1 && (thePath.EndsWith("/") || thePath.EndsWith("\\"))) {
                thePath = thePath.Substring(0, thePath.Length - 1);
            }
            return thePath;
        }

        public static string GetStringByAppendingTrailingSlash(string thePath)
        {
            // Only '/' counts here, while the trimming above also strips '\'.
            return thePath.EndsWith("/") ? thePath : thePath + "/";
        }

        public static string Slashed(string thePath)
        {
            return GetStringByAppendingTrailingSlash(thePath);
        }

        public static string[] GetPathComponents(string thePath)
        {
            // Empty segments are dropped: "/C//dir/" gives ["C", "dir"], and "/" gives an empty
            // array.
            return thePath.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static string HexStringWithBytes(byte[] theBytes)
        {
            StringBuilder sb = new StringBuilder(theBytes.Length * 2);
            foreach (byte b in theBytes) {
                // Each byte becomes two lowercase hex digits, so {0x0A, 0xFF} gives "0aff".
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }

        public static byte[] HexStringToByteArray(string theHex, ref FError error)
        {
            // A null or odd-length string fails before any bytes are parsed.
            if (theHex == null || theHex.Length % 2 != 0) {
                error = new FError("StringsErrorDomain", -1, "invalid hex string");
                return null;
            }
            byte[] ret = new byte[theHex.Length / 2];
            for (int i = 0; i < ret.Length; i++) {
                try {
                    // Each pair is read in base 16, so upper and lower case both work. A non-hex
                    // pair aborts the whole parse.
                    ret[i] = Convert.ToByte(theHex.Substring(i * 2, 2), 16);
                } catch (FormatException) {
                    error = new FError("StringsErrorDomain", -1, "invalid hex string: " + theHex);
                    return null;
                }
            }
            return ret;
        }

        public static string StringWithRandomUUID()
        {
            // This gives an uppercase 36-character GUID with hyphens.
            return Guid.NewGuid().ToString().ToUpper();
        }

        public static string WWWFormURLEncodedString(Dictionary<string, string> theParams)
        {
            // A null value is sent as empty. Spaces become "%20", so {"a b": "x&y"} gives
            // "a%20b=x%26y". Pairs follow the dictionary's enumeration order.
            return string.Join("&", theParams.Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value ?? "")));
        }

        // These two stand where the program reads its hidden strings: they return their argument.
        public static string ArqDecodedString(string theString)
        {
            return theString;
        }

        public static string SelrinorDecodedString(string theString)
        {
            return theString;
        }
    }
}
