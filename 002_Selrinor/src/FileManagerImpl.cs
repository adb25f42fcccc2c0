/*
 * Declares the file-system operations the rest of the code goes through: creating, moving,
 * copying, listing and removing items, opening streams, touching files, reading Stat records,
 * setting timestamps and finding a path's mount point. Most of them report failure through a ref
 * FError.
 */
namespace Selrinor
{
	using System;
	using System.Collections.Generic;
	using System.IO;
	
	public interface FileManagerImpl
	{
		bool CreateDirectory(string thePath, ref FError error);
		/// <summary>
		/// ItemExistsAtPath takes no FError; it returns directory status through the ref bool
		/// instead.
		/// </summary>
		bool ItemExistsAtPath(string thePath, ref bool isDirectory);
		bool RemoveItemAtPath(string thePath, ref FError error);
		bool MoveItem(string theFromPath, string theToPath, ref FError error);
		bool CopyDirectory(string theFromDir, string theToDir, ref FError error);
		List<Stat> ListDirectory(string thePath, ref FError error);
		List<string> GetContentsOfDirectory(string thePath, ref FError error);
		FileStream OpenFile(string thePath, FileMode theMode, ref FError error);
		FileStream CreateFileInputStream(string thePath, ref FError error);
		bool TouchFile(string thePath, ref FError error);
		Stat GetStat(string thePath, ref FError error);
        bool SetLastWriteTimeUtc(string thePath, DateTime theLastWriteTimeUTC, ref FError error);
        bool SetCreationTimeUtc(string thePath, DateTime theCreationTimeUTC, ref FError error);
        string GetMountPointForPath(string thePath, ref FError error);
	}
}
