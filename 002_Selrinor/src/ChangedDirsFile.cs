/*
 * Persists one bucket's set of changed directory paths in changeddirs.dat. The file sits under the
 * in-progress directory for the bucket's target and computer, in a subdirectory named by the
 * bucket UUID. It holds a UInt32 count followed by that many strings in StringIO form; Save writes
 * it and Load reads it back.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor {
	public class ChangedDirsFile {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private Bucket bucket;
		private string changedDirsPath;
		private HashSet<string> changedDirs = new HashSet<string>();

		public ChangedDirsFile(Bucket theBucket) {
			this.bucket = theBucket;
			this.changedDirsPath = InProgress.InProgressDirForTargetUUIDAndComputerUUID(bucket.Target.UUID, bucket.ComputerUUID) + "/" + this.bucket.BucketUUID + "/changeddirs.dat";
		}

		public int ChangedDirsCount {
			get {
				return this.changedDirs.Count;
			}
		}

		public bool ContainsChangedDir(string thePath) {
			return this.changedDirs.Contains(thePath);
		}

		/// <summary>
		/// Only one trailing slash is removed, and ContainsChangedDir does no trimming, so lookups
		/// must use the slash-free form.
		/// </summary>
		public void AddChangedDir(string thePath) {
			if (thePath.EndsWith("/")) {
				thePath = thePath.Substring(0, thePath.Length - 1);
			}
			this.changedDirs.Add(thePath);
		}
		
		/// <summary>
		/// Any read failure, a missing file included, adds the bucket's whole local path as a
		/// changed dir; entries read before a mid-file failure stay alongside it.
		/// </summary>
		public void Load() {
			this.changedDirs.Clear();
			FError err = null;
			if (!this.Load(ref err)) {
				log.Debug("load of " + this.changedDirsPath + ": " + err);
				log.Debug("adding bucket path to changedDirs");
				this.changedDirs.Add(this.bucket.LocalPath);
			}
		}

		public bool Save(ref FError error) {
			using (MemoryStream data = new MemoryStream()) {
				if (!IntegerIO.WriteUInt32((UInt32)this.changedDirs.Count, data, ref error)) {
					return false;
				}
				foreach (string path in this.changedDirs) {
					if (!StringIO.Write(path, data, ref error)) {
						return false;
					}
				}
				if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(this.changedDirsPath, ref error)) {
					return false;
				}
				// The whole file is built in memory first and then written atomically through the
				// temp directory.
				if (!FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), data, 0, data.Length, this.changedDirsPath, ref error)) {
					return false;
				}
				return true;
			}
		}
		
		private bool Load(ref FError error) {
			using (MemoryStream data = new MemoryStream()) {
				if (!FileManager.SharedFileManager.GetContentsOfFile(this.changedDirsPath, data, ref error)) {
					return false;
				}
				UInt32 count = 0;
				if (!IntegerIO.ReadUInt32(ref count, data, ref error)) {
					return false;
				}
				for (UInt32 i = 0; i < count; i++) {
					string path = null;
					if (!StringIO.Read(ref path, data, ref error)) {
						return false;
					}
					this.changedDirs.Add(path);
				}
				log.Debug("changedDirs: " + this.changedDirs);
				return true;
			}
		}
	}
}
