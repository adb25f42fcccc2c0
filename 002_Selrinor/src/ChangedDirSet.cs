/*
 * Keeps a set of changed directory paths stored without trailing slashes. Adding a directory first
 * removes every stored path below it. IsChangedDir treats a directory as changed when it or any
 * ancestor is stored, and ContainsChangedSubdirsForDir asks whether the directory itself or
 * anything under it is stored.
 */
using System;
using System.Collections.Generic;

namespace Selrinor {
	public class ChangedDirSet {
		private HashSet<string> set;

		public ChangedDirSet() {
			this.set = new HashSet<string>();
		}

		// Adding removes anything that might be subset of theDir.
		public void Add(string theDir) {
			string theDirWithSlash = theDir;
			string theDirNoSlash = theDir;
			if (theDir.EndsWith("/")) {
				theDirNoSlash = theDirNoSlash.Substring(0, theDir.Length - 1);
			}
			else {
				theDirWithSlash = theDir + "/";
			}
			
			List<string> toRemove = new List<string>();
			// Example: with {"/a/b", "/a/c/d", "/ab"}, Add("/a/") removes the first two and stores
			// "/a"; "/ab" stays because the prefix test uses "/a/". Adding a path under an already
			// stored one is not checked, so both can be present.
			foreach (string path in this.set) {
				if (path.StartsWith(theDirWithSlash)) {
					toRemove.Add(path);
				}
			}
			foreach (string path in toRemove) {
				this.set.Remove(path);
			}
			
			// The root "/" has an empty slash-free form, so it is stored as "/".
			this.set.Add(theDirNoSlash.Length > 0 ? theDirNoSlash : theDir);
		}

		public bool IsChangedDir(string theDir) {
			theDir = Strings.GetStringByDeletingTrailingSlash(theDir);
			
			bool isIn = false;
			string path = theDir;
			// Example: with {"/a"}, "/a/b/c" checks "/a/b/c", then "/a/b", then "/a" and returns
			// true; the walk stops after "/".
			while (true) {
				if (this.set.Contains(path)) {
					isIn = true;
					break;
				}
				if (path.Equals("/")) {
					break;
				}
				path = Strings.GetStringByDeletingLastPathComponent(path);
			}
			return isIn;
		}
		
		public bool ContainsChangedSubdirsForDir(string theDir) {
			bool isIn = false;
			string theDirWithSlash = theDir;
			string theDirNoSlash = theDir;
			if (theDir.EndsWith("/")) {
				theDirNoSlash = theDirNoSlash.Substring(0, theDir.Length - 1);
			}
			else {
				theDirWithSlash = theDir + "/";
			}
			if (this.set.Contains(theDirNoSlash)) {
				isIn = true;
			}
			else {
				foreach (string aDir in this.set) {
					if (aDir.StartsWith(theDirWithSlash)) {
						isIn = true;
						break;
					}
				}
			}
			return isIn;
		}
		
		public void SetSet(ChangedDirSet theSet) {
			this.set.Clear();
			this.set.UnionWith(theSet.AllDirs);
		}

		public void SetChangedDirs(HashSet<string> theSet) {
			this.set.Clear();
			this.set.UnionWith(theSet);
		}

		/// <summary>
		/// Returns the live set, not a copy.
		/// </summary>
		public HashSet<string> AllDirs {
			get { return this.set; }
		}

		public void RemoveAllDirs() {
			this.set.Clear();
		}
	}
}
