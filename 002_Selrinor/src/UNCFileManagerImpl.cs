/*
 * Performs file operations on shares addressed by Unix-style "//host/share/..." paths, using the
 * AlphaFS long-path file APIs. Each operation follows the same steps. First it converts the path
 * with Strings.GetWindowsPath. Next ConnectNetworkVolume makes sure the share is reachable. The
 * work then runs inside a try/catch that turns exceptions into an FError in the FileManager error
 * domain. Codes used are -1 for general failures, -2 when the item is absent, -30 for sharing or
 * lock violations, and the exception's HRESULT in ListDirectory. CopyDirectory only prepares both
 * shares and then hands the copy to LocalFileManagerImpl.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Reflection;
using System.IO;
using log4net;
using Alphaleonis.Win32.Filesystem;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;

namespace Selrinor
{
	public class UNCFileManagerImpl : FileManagerImpl
	{
		const int ERROR_LOGON_FAILURE = 1326;

		/// <summary>
		/// Named after the declaring type, so output can be filtered per class in the log4net
		/// configuration.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#region FileManagerImpl

		public bool CreateDirectory(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return false;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return false;
			}
			try{
				global::Alphaleonis.Win32.Filesystem.Directory.CreateDirectory(winPath);
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.CreateDirectory: " + e.Message + "; " + e.StackTrace);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("Failed to create " + winPath + ": " + e.Message));
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reports failures only through the log, not an FError. A false result covers absent
		/// items, path conversion failures, connection failures and swallowed exceptions alike.
		/// isDirectory is written only when true is returned.
		/// </summary>
		public bool ItemExistsAtPath(string thePath, ref bool isDirectory){
			FError error = null;
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				log.Error("error checking for existence of " + thePath + ": " + error.Description);
				return false;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				log.Error("failed to connect network volume for " + winPath + ": " + error);
				return false;
			}
			bool ret = false;
			try{
				// The directory test comes first, so a path that is a directory reports
				// isDirectory true without the file check running.
				if(global::Alphaleonis.Win32.Filesystem.Directory.Exists(winPath)){
					ret = true;
					isDirectory = true;
				}else if(global::Alphaleonis.Win32.Filesystem.File.Exists(winPath)){
					ret = true;
					isDirectory = false;
				}
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.ItemExistsAtPath: " + e.Message + "; " + e.StackTrace);
				log.Error("ItemExistsAtPath(" + thePath + "): " + e.Message);
			}
			return ret;
		}	
		
		/// <summary>
		/// A path that exists as neither a directory nor a file counts as successfully removed.
		/// </summary>
		public bool RemoveItemAtPath(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return false;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return false;
			}
			try{
				if(global::Alphaleonis.Win32.Filesystem.Directory.Exists(winPath)){
					// The recursive delete removes a directory together with everything beneath
					// it.
					global::Alphaleonis.Win32.Filesystem.Directory.Delete(winPath, true);
				}
				if(global::Alphaleonis.Win32.Filesystem.File.Exists(winPath)){
					global::Alphaleonis.Win32.Filesystem.File.Delete(winPath);
				}
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.RemoveItemAtPath: " + e.Message + "; " + e.StackTrace);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("Failed to delete " + winPath + ": " + e.Message));
				return false;
			}
			return true;
		}

		public bool MoveItem(string theFromPath, string theToPath, ref FError error){
			var winFromPath = Strings.GetWindowsPath(theFromPath, ref error);
			if(winFromPath == null){
				return false;
			}
			var winToPath = Strings.GetWindowsPath(theToPath, ref error);
			if(winToPath == null){
				return false;
			}
			bool isdir = false;
			// This existence check also connects the source share, through ItemExistsAtPath's own
			// ConnectNetworkVolume call. A missing source gives a -1 error naming the Windows
			// path.
			if(!ItemExistsAtPath(theFromPath, ref isdir)){
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, (winFromPath + " does not exist"));
				return false;
			}
			if(!ConnectNetworkVolume(theFromPath, winFromPath, ref error)){
				return false;
			}
			if(!ConnectNetworkVolume(theToPath, winToPath, ref error)){
				return false;
			}
			try{
				log.Debug("moving " + winFromPath + " to " + winToPath);
				// ReplaceExisting lets the move overwrite an existing destination file instead of
				// failing on it.
				global::Alphaleonis.Win32.Filesystem.File.Move(winFromPath, winToPath, MoveOptions.ReplaceExisting);
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.MoveItem: " + e.Message + "; " + e.StackTrace);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("Failed to move " + theFromPath + " to " + theToPath + ": " + e.Message));
				return false;
			}
			return true;
		}

		public bool CopyDirectory(string theFromDir, string theToDir, ref FError error){
			var winFromDir = Strings.GetWindowsPath(theFromDir, ref error);
			// If the source conversion fails, winToDir stays null. That lets the single check
			// below cover both failures, keeping the error from the first conversion.
			var winToDir = winFromDir == null ? null : Strings.GetWindowsPath(theToDir, ref error);
			if(winToDir == null || !ConnectNetworkVolume(theFromDir, winFromDir, ref error) || !ConnectNetworkVolume(theToDir, winToDir, ref error)){
				return false;
			}
			// The original Unix-style paths are handed on, not the converted Windows ones. This
			// step only ensures both shares are connected first.
			return new LocalFileManagerImpl().CopyDirectory(theFromDir, theToDir, ref error);
		}

		/// <summary>
		/// Lists files before subdirectories. If any one entry's Stat cannot be built, the whole
		/// listing is dropped and null is returned, with error set by StatFactory.
		/// </summary>
		public List<Stat> ListDirectory(string thePath, ref FError error){
			var ret = new List<Stat>();
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return null;
			}
			try{
				DirectoryInfo di = new DirectoryInfo(winPath);
				FileInfo[] finfos = di.GetFiles();
				DirectoryInfo[] dinfos = di.GetDirectories();
				for(int i = 0; i < finfos.Length; i++){
					Stat stat = StatFactory.NewStat(finfos[i], ref error);
					if(stat == null){
						log.Debug("error getting stat for file " + finfos[i] + " in " + thePath + ": " + error.Description);
						return null;
					}
					ret.Add(stat);
				}
				for(int i = 0; i < dinfos.Length; i++){
					Stat stat = StatFactory.NewStat(dinfos[i], ref error);
					if(stat == null){
						log.Debug("error getting stat for directory " + dinfos[i] + " in " + thePath + ": " + error.Description);
						return null;
					}
					ret.Add(stat);
				}
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.DoListDirectory: " + e.Message + "; " + e.StackTrace);
				// Unlike most methods here, this uses the exception's HRESULT as the error code
				// instead of -1, so callers can tell specific Windows failures apart.
				int code = System.Runtime.InteropServices.Marshal.GetHRForException(e);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), code, e.Message);
				return null;
			}
			return ret;
		}

		/// <summary>
		/// Returns bare names, with directories sorted before files and each group sorted
		/// separately using the default culture-aware comparer. For example, directories "b" and
		/// "a" with files "z.txt" and "c.txt" give a, b, c.txt, z.txt.
		/// </summary>
		public List<string> GetContentsOfDirectory(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return null;
			}
			try{
				DirectoryInfo di = new DirectoryInfo(winPath);
				List<string> dirs = new List<string>();
				foreach(var dinfo in di.GetDirectories()){
					dirs.Add(dinfo.Name);
				}
				dirs.Sort();
				List<string> files = new List<string>();
				foreach(var finfo in di.GetFiles()){
					files.Add(finfo.Name);
				}
				files.Sort();
				List<string> ret = new List<string>();
				ret.AddRange(dirs);
				ret.AddRange(files);
				return ret;
			}catch(Exception e){
				int code = System.Runtime.InteropServices.Marshal.GetHRForException(e);
				log.Debug("exception in UNCFileManagerImpl.GetContentsOfDirectory: " + e.Message + "; " + e.StackTrace);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("failed to get contents of " + winPath + ": " + e.Message));
			}
			return null;
		}

		/// <summary>
		/// On success the caller owns the returned stream and must dispose it.
		/// </summary>
		public FileStream OpenFile(string thePath, System.IO.FileMode theMode, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return null;
			}
			try{
				return global::Alphaleonis.Win32.Filesystem.File.Open(winPath, theMode);
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.OpenFile: " + e.Message + "; " + e.StackTrace);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("Error opening " + winPath + ": " + e.Message));
				return null;
			}
		}

		public FileStream CreateFileInputStream(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return null;
			}
			try{
				// A missing file gets code -2, distinct from the -1 used for open failures.
				if(!global::Alphaleonis.Win32.Filesystem.File.Exists(winPath)){
					error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -2, (winPath + " does not exist"));
					return null;
				}
				// Opens read-only but allows other handles to keep reading and writing. That way a
				// file still being written elsewhere can be read instead of rejected.
				return global::Alphaleonis.Win32.Filesystem.File.Open(winPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.CreateFileInputStream: " + e.Message + "; " + e.StackTrace);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("Error opening " + winPath + ": " + e.Message));
				// The HRESULT is cast to uint because Windows HRESULTs set the high bit and come
				// back as negative ints. When it matches a sharing or lock violation, the generic
				// -1 error is replaced by code -30.
				uint uerr = (uint)System.Runtime.InteropServices.Marshal.GetHRForException(e);
				if(uerr == HRESULT.ERROR_SHARING_VIOLATION
				   || uerr == HRESULT.ERROR_LOCK_VIOLATION){
					error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -30, ("Error reading stream: " + e.Message));
				}
				return null;
			}
		}

		public bool TouchFile(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return false;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return false;
			}
			try{
				FileInfo fi = new FileInfo(winPath);
				if(fi.Exists){
					global::Alphaleonis.Win32.Filesystem.File.SetLastWriteTimeUtc(winPath, DateTime.UtcNow);
				}else{
					// A missing file is created empty and its handle closed at once. An existing
					// file only has its last write time set to now, so its contents are kept.
					global::Alphaleonis.Win32.Filesystem.File.Open(winPath, FileMode.Create).Close();
				}
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.TouchFile: " + e.Message + "; " + e.StackTrace);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("Failed to touch " + winPath + ": " + e.Message));
				return false;
			}
			return true;
		}

		public Stat GetStat(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return null;
			}
			try{
				// Files are checked before directories. If StatFactory fails, the null is still
				// returned, with the error StatFactory set, after logging.
				if(global::Alphaleonis.Win32.Filesystem.File.Exists(winPath)){
					Stat stat = StatFactory.NewStat(new FileInfo(winPath), ref error);
					if(stat == null){
						log.Debug("error getting stat for unc file " + thePath + ": " + error.Description);
					}
					return stat;
				}else if(global::Alphaleonis.Win32.Filesystem.Directory.Exists(winPath)){
					Stat stat = StatFactory.NewStat(new DirectoryInfo(winPath), ref error);
					if(stat == null){
						log.Debug("error getting stat for unc dir " + thePath + ": " + error.Description);
					}
					return stat;
				}
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -2, winPath + " not found");
				return null;
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.GetStat: " + e.Message + "; " + e.StackTrace);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("Failed to get file info for " + winPath + ": " + e.Message));
			}
			return null;
		}

		public bool SetLastWriteTimeUtc(string thePath, DateTime theLastWriteTimeUtc, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return false;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return false;
			}
			try{
				global::Alphaleonis.Win32.Filesystem.File.SetLastWriteTimeUtc(winPath, theLastWriteTimeUtc);
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.SetLastWriteTimeUtc: " + e.Message + "; " + e.StackTrace);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("Failed to set last write time on " + winPath + ": " + e.Message));
				return false;
			}
			return true;
		}

		public bool SetCreationTimeUtc(string thePath, DateTime theCreationTimeUtc, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return false;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return false;
			}
			try{
				global::Alphaleonis.Win32.Filesystem.File.SetCreationTimeUtc(winPath, theCreationTimeUtc);
			}catch(Exception e){
				log.Debug("exception in UNCFileManagerImpl.SetCreationTimeUtc: " + e.Message + "; " + e.StackTrace);
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("Failed to set creation time on " + winPath + ": " + e.Message));
				return false;
			}
			return true;
		}

		public string GetMountPointForPath(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			if(!ConnectNetworkVolume(thePath, winPath, ref error)){
				return null;
			}
			// The regex runs on the Unix-style path and keeps only the first two segments. For
			// example, "//srv/data/a/b" yields "//srv/data". A non-UNC path passes
			// ConnectNetworkVolume with a warning but fails here with -1.
			Match match = Regex.Match(thePath, "^//([^/]+)/([^/]+)");
			if(!match.Success){
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, ("Failed to find mount point for path " + winPath));
				return null;
			}
			string host = match.Groups[1].Value;
			string share = match.Groups[2].Value;
			return "//" + host + "/" + share;
		}

		#endregion
		
		/// <summary>
		/// The match requires a leading "//" followed by non-empty host and share segments without
		/// slashes. The connect step is skipped when the share root already answers as an existing
		/// directory. A path that does not match is only logged and still returns true, so callers
		/// go ahead with the converted path unchanged.
		/// </summary>
		private bool ConnectNetworkVolume(string theUnixPath, string theWinPath, ref FError error){
			Match match = Regex.Match(theUnixPath, "^//([^/]+)/([^/]+)");
			if(match.Success){
				string host = match.Groups[1].Value;
				string share = match.Groups[2].Value;
				// Check for already-connected network volume.
				if(!global::Alphaleonis.Win32.Filesystem.Directory.Exists("\\\\" + host + "\\" + share + "\\")){
					// Not connected yet, so connect it.
					if(!NetworkVolumeFactory.SharedNetworkVolumeFactory.ConnectNetworkVolumeForPath(theUnixPath, ref error)){
						return false;
					}
				}
			}else{
				log.Warn("unexpected path -- not a UNC path: " + theUnixPath);
			}
			return true;
		}
	}
}
