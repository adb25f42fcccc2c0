/*
 * Turns a path into a Windows-style path through Strings.GetWindowsPath and then branches on the
 * platform. On Unix it calls libc's readlink and symlink. Elsewhere it opens the link with
 * CreateFileW and asks GetFinalPathNameByHandleW for the resolved path, or it calls
 * CreateSymbolicLinkW. Failures and exceptions become FError values in this class's domain with a
 * null or false result.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Selrinor
{
	/// <summary>
	/// Reads and creates symbolic links, through kernel32 on Windows and libc elsewhere (Mono).
	/// </summary>
	public static class ReparsePoint
	{
		public static string GetErrorDomain()
		{
			return "ReparsePointErrorDomain";
		}

		/// <summary>
		/// Returns the target the link at thePath points to.
		/// </summary>
		public static string GetFinalPathName(string thePath, ref FError error)
		{
			string winPath = Strings.GetWindowsPath(thePath, ref error);
			if (winPath == null) {
				return null;
			}
			try {
				if (Environment.OSVersion.Platform == PlatformID.Unix) {
					// readlink does not append a terminator, so only the len bytes it reports are
					// decoded.
					byte[] buf = new byte[4096];
					int len = readlink(winPath, buf, buf.Length);
					if (len < 0) {
						error = new FError(GetErrorDomain(), -1, "failed to read link " + winPath + ": errno " + Marshal.GetLastWin32Error());
						return null;
					}
					return Encoding.UTF8.GetString(buf, 0, len);
				}
				// FILE_FLAG_BACKUP_SEMANTICS lets CreateFileW open a directory as well as a file,
				// so links to directories resolve too.
				using (Microsoft.Win32.SafeHandles.SafeFileHandle h = CreateFileW(winPath, 0, 7, IntPtr.Zero, 3, FILE_FLAG_BACKUP_SEMANTICS, IntPtr.Zero)) {
					if (h.IsInvalid) {
						error = new FError(GetErrorDomain(), -1, "failed to open " + winPath + ": " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
						return null;
					}
					StringBuilder sb = new StringBuilder(32768);
					int n = GetFinalPathNameByHandleW(h, sb, sb.Capacity, 0);
					// A return of 0 is failure, and one at or above the buffer size means the path
					// did not fit, so both are errors.
					if (n <= 0 || n >= sb.Capacity) {
						error = new FError(GetErrorDomain(), -1, "failed to get final path of " + winPath + ": " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
						return null;
					}
					string ret = sb.ToString();
					// The extended-length prefix is removed: "\\?\UNC\srv\share\f" becomes
					// "\\srv\share\f" and "\\?\C:\d\f" becomes "C:\d\f".
					return ret.StartsWith(@"\\?\UNC\") ? @"\\" + ret.Substring(8) : (ret.StartsWith(@"\\?\") ? ret.Substring(4) : ret);
				}
			} catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, "failed to read link " + winPath + ": " + e.Message);
				return null;
			}
		}

		/// <summary>
		/// Creates a symbolic link at thePath pointing to theTargetPath.
		/// </summary>
		public static bool Create(string thePath, string theTargetPath, ref FError error)
		{
			string winPath = Strings.GetWindowsPath(thePath, ref error);
			if (winPath == null) {
				return false;
			}
			try {
				if (Environment.OSVersion.Platform == PlatformID.Unix) {
					// libc takes the target first and the link path second.
					if (symlink(theTargetPath, winPath) != 0) {
						error = new FError(GetErrorDomain(), -1, "failed to create link " + winPath + ": errno " + Marshal.GetLastWin32Error());
						return false;
					}
					return true;
				}
				// Windows needs the directory flag when the target is a directory, so the target
				// is checked before the link is made.
				int flags = System.IO.Directory.Exists(theTargetPath) ? SYMBOLIC_LINK_FLAG_DIRECTORY : 0;
				if (!CreateSymbolicLinkW(winPath, theTargetPath, flags)) {
					error = new FError(GetErrorDomain(), -1, "failed to create link " + winPath + ": " + new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error()).Message);
					return false;
				}
				return true;
			} catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, "failed to create link " + winPath + ": " + e.Message);
				return false;
			}
		}

		const uint FILE_FLAG_BACKUP_SEMANTICS = 0x02000000;
		const int SYMBOLIC_LINK_FLAG_DIRECTORY = 1;

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(string lpFileName, uint dwDesiredAccess, uint dwShareMode, IntPtr lpSecurityAttributes, uint dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern int GetFinalPathNameByHandleW(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, StringBuilder lpszFilePath, int cchFilePath, int dwFlags);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		static extern bool CreateSymbolicLinkW(string lpSymlinkFileName, string lpTargetFileName, int dwFlags);

		[DllImport("libc", SetLastError = true)]
		static extern int readlink(string path, byte[] buf, int bufsiz);

		[DllImport("libc", SetLastError = true)]
		static extern int symlink(string target, string linkpath);
	}
}
