/*
 * Carries out file operations on local paths through the AlphaFS replacements for the System.IO
 * file and directory types. Each public method converts its Unix-style path with
 * Strings.GetWindowsPath and returns false or null at once if that conversion fails. Otherwise it
 * wraps the file-system call in a try block that turns any exception into an FError through
 * NewError. Failures are reported by assigning the ref error and returning false or null, and each
 * method catches every exception its file-system calls throw. CopyDirectory and MoveItem are built
 * on ListDirectory, CreateDirectory and ItemExistsAtPath of the same class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using log4net;
using Alphaleonis.Win32.Filesystem;
using DirectoryInfo = Alphaleonis.Win32.Filesystem.DirectoryInfo;
using FileInfo = Alphaleonis.Win32.Filesystem.FileInfo;
using File = Alphaleonis.Win32.Filesystem.File;
using Directory = Alphaleonis.Win32.Filesystem.Directory;

namespace Selrinor
{
	/// <summary>
	/// Implements FileManagerImpl for local paths, the counterpart of UNCFileManagerImpl without
	/// the network volume connection; failures are reported through the ref FError.
	/// </summary>
	public class LocalFileManagerImpl : FileManagerImpl
	{
		/// <summary>
		/// Logger named after the declaring type; NewError writes every caught exception to it, and
		/// ItemExistsAtPath writes failed path conversions to it.
		/// </summary>
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Logs the exception's message and stack at debug level and builds an error in
		/// FileManager's domain whose text reads "&lt;theMessage&gt;: &lt;e.Message&gt;", so the
		/// caller's message stays first.
		/// </summary>
		private static FError NewError(int theCode, string theMessage, Exception e)
		{
			log.Debug("exception in LocalFileManagerImpl: " + e.Message + "; " + e.StackTrace);
			return new FError(global::Selrinor.FileManager.GetErrorDomain(), theCode, theMessage + ": " + e.Message);
		}

		public bool CreateDirectory(string thePath, ref FError error){
			// A null result means the conversion failed; the code relies on that call having set
			// error already, so it is passed on untouched.
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return false;
			}
			try{
				Directory.CreateDirectory(winPath);
			}catch(Exception e){
				error = NewError(-1, "Failed to create " + winPath, e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// With no error parameter, a failed path conversion can only be logged and reported as
		/// absent. The directory test comes first, and isDirectory is left unchanged whenever false
		/// is returned.
		/// </summary>
		public bool ItemExistsAtPath(string thePath, ref bool isDirectory){
			FError error = null;
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				log.Error("error checking for existence of " + thePath + ": " + error.Description);
				return false;
			}
			if(Directory.Exists(winPath)){
				isDirectory = true;
				return true;
			}
			if(File.Exists(winPath)){
				isDirectory = false;
				return true;
			}
			return false;
		}

		public bool RemoveItemAtPath(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return false;
			}
			try{
				// Both checks run, so whichever kind exists is removed, a directory together with
				// everything under it. A path that exists as neither is not an error, and true is
				// returned.
				if(Directory.Exists(winPath)){
					Directory.Delete(winPath, true);
				}
				if(File.Exists(winPath)){
					File.Delete(winPath);
				}
			}catch(Exception e){
				error = NewError(-1, "Failed to delete " + winPath, e);
				return false;
			}
			return true;
		}

		public bool MoveItem(string theFromPath, string theToPath, ref FError error){
			var winFromPath = Strings.GetWindowsPath(theFromPath, ref error);
			// The destination is converted only if the source conversion worked; either failure
			// leaves winToPath null, with error set by the conversion that failed.
			var winToPath = winFromPath == null ? null : Strings.GetWindowsPath(theToPath, ref error);
			if(winToPath == null){
				return false;
			}
			bool isDir = false;
			// Existence is checked on the original Unix path, since ItemExistsAtPath converts it
			// again itself; the same call also tells which Move to use.
			if(!ItemExistsAtPath(theFromPath, ref isDir)){
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -1, winFromPath + " does not exist");
				return false;
			}
			try{
				if(isDir){
					Directory.Move(winFromPath, winToPath);
				}else{
					// An existing destination file is replaced; the directory branch passes no
					// such option.
					File.Move(winFromPath, winToPath, MoveOptions.ReplaceExisting);
				}
			}catch(Exception e){
				error = NewError(-1, "Failed to move " + theFromPath + " to " + theToPath, e);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Creates the destination, lists the source, recurses into each subdirectory and copies
		/// each file with overwrite. The first failure stops the walk and returns false, leaving
		/// whatever was already copied in place.
		/// </summary>
		public bool CopyDirectory(string theFromDir, string theToDir, ref FError error){
			if(!CreateDirectory(theToDir, ref error)){
				return false;
			}
			List<Stat> stats = ListDirectory(theFromDir, ref error);
			if(stats == null){
				return false;
			}
			foreach(Stat stat in stats){
				string from = Strings.GetStringByAppendingPathComponent(theFromDir, stat.Name);
				string to = Strings.GetStringByAppendingPathComponent(theToDir, stat.Name);
				if(stat.IsDirectory){
					if(!CopyDirectory(from, to, ref error)){
						return false;
					}
					continue;
				}
				try{
					File.Copy(Strings.GetWindowsPath(from, ref error), Strings.GetWindowsPath(to, ref error), true);
				}catch(Exception e){
					error = NewError(-1, "Failed to copy " + from + " to " + to, e);
					return false;
				}
			}
			return true;
		}

		public List<Stat> ListDirectory(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			var ret = new List<Stat>();
			try{
				DirectoryInfo di = new DirectoryInfo(winPath);
				// Files are added before subdirectories, each in the order GetFiles and
				// GetDirectories return them. A StatFactory error is written to error, but the
				// loop goes on and that Stat is still added.
				foreach(FileInfo fi in di.GetFiles()){
					ret.Add(StatFactory.NewStat(fi, ref error));
				}
				foreach(DirectoryInfo sub in di.GetDirectories()){
					ret.Add(StatFactory.NewStat(sub, ref error));
				}
			}catch(Exception e){
				error = NewError(-1, "Failed to list " + winPath, e);
				return null;
			}
			return ret;
		}

		public List<string> GetContentsOfDirectory(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			try{
				DirectoryInfo di = new DirectoryInfo(winPath);
				// Unlike ListDirectory, this returns bare names, sorted subdirectories first and
				// then sorted files; e.g. a subdirectory "z" and a file "a" give ["z", "a"].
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
				dirs.AddRange(files);
				return dirs;
			}catch(Exception e){
				error = NewError(-1, "failed to get contents of " + winPath, e);
				return null;
			}
		}

		public FileStream OpenFile(string thePath, System.IO.FileMode theMode, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			try{
				// Access and sharing follow File.Open's defaults for the given mode.
				return File.Open(winPath, theMode);
			}catch(Exception e){
				error = NewError(-1, "Error opening " + winPath, e);
				return null;
			}
		}

		public FileStream CreateFileInputStream(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			// A missing file gets code -2 rather than the -1 used for exceptions, so callers can
			// tell not-found apart from other failures.
			if(!File.Exists(winPath)){
				error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -2, winPath + " does not exist");
				return null;
			}
			try{
				// Read-only access that still shares read and write, so the file can be read while
				// another process has it open for writing.
				return File.Open(winPath, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);
			}catch(Exception e){
				error = NewError(-1, "Error opening " + winPath, e);
				return null;
			}
		}

		public bool TouchFile(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return false;
			}
			try{
				// An existing file only gets its last-write time set to now; otherwise an empty
				// file is created and its stream closed at once.
				if(File.Exists(winPath)){
					File.SetLastWriteTimeUtc(winPath, DateTime.UtcNow);
				}else{
					File.Open(winPath, System.IO.FileMode.Create).Close();
				}
			}catch(Exception e){
				error = NewError(-1, "Failed to touch " + winPath, e);
				return false;
			}
			return true;
		}

		public Stat GetStat(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			// File is tested before directory; a path that is neither gets code -2, as in
			// CreateFileInputStream.
			if(File.Exists(winPath)){
				return StatFactory.NewStat(new FileInfo(winPath), ref error);
			}
			if(Directory.Exists(winPath)){
				return StatFactory.NewStat(new DirectoryInfo(winPath), ref error);
			}
			error = new FError(global::Selrinor.FileManager.GetErrorDomain(), -2, winPath + " not found");
			return null;
		}

		public bool SetLastWriteTimeUtc(string thePath, DateTime theLastWriteTimeUtc, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return false;
			}
			try{
				File.SetLastWriteTimeUtc(winPath, theLastWriteTimeUtc);
			}catch(Exception e){
				error = NewError(-1, "Failed to set last write time on " + winPath, e);
				return false;
			}
			return true;
		}

		public bool SetCreationTimeUtc(string thePath, DateTime theCreationTimeUtc, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return false;
			}
			try{
				File.SetCreationTimeUtc(winPath, theCreationTimeUtc);
			}catch(Exception e){
				error = NewError(-1, "Failed to set creation time on " + winPath, e);
				return false;
			}
			return true;
		}

		public string GetMountPointForPath(string thePath, ref FError error){
			var winPath = Strings.GetWindowsPath(thePath, ref error);
			if(winPath == null){
				return null;
			}
			// Path.GetPathRoot gives the drive or share root, e.g. "C:\" for "C:\a\b" or
			// "\\server\share" for "\\server\share\dir"; that root is converted back to the Unix
			// form callers use.
			return Strings.GetUnixPathForWindowsPath(System.IO.Path.GetPathRoot(winPath), ref error);
		}
	}
}
