/*
 * Pairs a Unix-style path with a directory flag, and reads or writes the two as a string followed
 * by a boolean.
 */
using System.IO;

namespace Selrinor
{
	public class FileTreeObject
	{
		/// <summary>
		/// Returns null if either value fails to read, leaving error as the helper set it.
		/// </summary>
		public static FileTreeObject NewFileTreeObject(Stream stream, ref FError error) {
			string unixPath = null;
			bool isDirectory = false;
			if (!StringIO.Read(ref unixPath, stream, ref error)
				|| !BooleanIO.Read(ref isDirectory, stream, ref error)) {
				return null;
			}
			return new FileTreeObject(unixPath, isDirectory);
		}
		
		private string unixPath;
		private bool isDirectory;
		
		public FileTreeObject(string theUnixPath, bool theIsDirectory) {
			unixPath = theUnixPath;
			isDirectory = theIsDirectory;
		}

		public string UnixPath {
			get {
				return unixPath;
			}
		}

		public bool IsDirectory {
			get {
				return isDirectory;
			}
		}
		
		public void Write(MemoryStream stream) {
			StringIO.Write(unixPath, stream);
			BooleanIO.Write(isDirectory, stream);
		}
	}
}
