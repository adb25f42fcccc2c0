using System;
using System.IO;

namespace Selrinor
{
	/// <summary>
	/// Makes a Stat from a file or directory entry of the file system.
	/// </summary>
	public static class StatFactory
	{
		public static Stat NewStat(Alphaleonis.Win32.Filesystem.FileSystemInfo theInfo, ref FError error)
		{
			bool isDirectory = (theInfo.Attributes & FileAttributes.Directory) != 0;
			bool isReparsePoint = (theInfo.Attributes & FileAttributes.ReparsePoint) != 0;
			ulong length = isDirectory ? 0 : (ulong)((Alphaleonis.Win32.Filesystem.FileInfo)theInfo).Length;
			return new Stat(theInfo.Name, theInfo.LastWriteTimeUtc, theInfo.CreationTimeUtc, length, isDirectory, isReparsePoint);
		}
	}
}
