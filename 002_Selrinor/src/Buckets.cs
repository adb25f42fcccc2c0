/*
 * Extension methods that change a bucket's list of ignored relative paths while keeping the list
 * free of redundant entries. Both first drop every entry at or below the given path and then
 * adjust ancestors. Ignoring collapses a directory whose items are all off into one entry for that
 * directory, and unignoring expands an ignored ancestor into entries for the siblings along the
 * way down. Both read item states through GetStateForPath, so the point at which
 * IgnoredRelativePaths is written changes what those checks see.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selrinor {
    public static class Buckets {
        /// <summary>
        /// thePath must begin with LocalPath; only the part after it is stored.
        /// </summary>
        public static bool IgnorePath(this Bucket theBucket, string thePath, ref FError error) {
            if (!thePath.StartsWith(theBucket.LocalPath)) {
                error = new FError(Bucket.GetErrorDomain(), -1, "thePath must start with localPath");
                return false;
            }
            string relPath = thePath.Substring(theBucket.LocalPath.Length);

            HashSet<string> ignored = new HashSet<string>(theBucket.IgnoredRelativePaths);

            HashSet<string> toRemove = new HashSet<string>();
            string thePathWithSlash = Strings.Slashed(relPath);
            // Entries below the new path become redundant once the path itself is ignored.
            foreach (string p in ignored) {
                if (Strings.Slashed(p).StartsWith(thePathWithSlash)) {
                    toRemove.Add(p);
                }
            }
            if (toRemove.Count > 0) {
                foreach (string p in toRemove) {
                    ignored.Remove(p);
                }
            }

            ignored.Add(relPath);
            // The list is written back before the sibling check, so the item just ignored already
            // counts as Off there.
            theBucket.IgnoredRelativePaths = ignored.ToList();

            if (!relPath.Equals("")) {
                string parentPath = Strings.GetStringByDeletingLastPathComponent(thePath);
                List<string> names = FileManager.SharedFileManager.GetContentsOfDirectory(parentPath, ref error);
                if (names == null) {
                    return false;
                }

                // If every item in the parent directory is off, the parent is ignored in turn
                // through recursion, which also removes the entries below it. Climbing stops at a
                // directory holding an enabled item, or at the bucket root, where relPath is
                // empty.
                bool allItemsNextLevelUpAreOutOfDate = true;
                foreach (string name in names) {
                    string itemPath = Strings.GetStringByAppendingPathComponent(parentPath, name);
                    if (theBucket.GetStateForPath(itemPath, true) != Bucket.PathState.Off) {
                        allItemsNextLevelUpAreOutOfDate = false;
                        break;
                    }
                }
                if (allItemsNextLevelUpAreOutOfDate && !theBucket.IgnorePath(parentPath, ref error)) {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// The new list is only stored at the end, so every GetStateForPath call here sees the old
        /// ignored set.
        /// </summary>
        public static bool UnignorePath(this Bucket theBucket, string thePath, ref FError error) {
            if (!thePath.StartsWith(theBucket.LocalPath)) {
                error = new FError(Bucket.GetErrorDomain(), -1, "path must start with localPath");
                return false;
            }
            string relPath = thePath.Substring(theBucket.LocalPath.Length);

            HashSet<string> ignored = new HashSet<string>(theBucket.IgnoredRelativePaths);

            HashSet<string> toRemove = new HashSet<string>();
            string thePathWithSlash = Strings.Slashed(relPath);
            foreach (string p in ignored) {
                if (Strings.Slashed(p).StartsWith(thePathWithSlash)) {
                    toRemove.Add(p);
                }
            }

            HashSet<string> toAdd = new HashSet<string>();
            // Collects thePath and each ancestor whose parent is off, stopping at the first one
            // whose parent is not off or at the bucket root.
            for (string p = thePath; !p.Equals(theBucket.LocalPath); p = Strings.GetStringByDeletingLastPathComponent(p)) {
                string parentPath = Strings.GetStringByDeletingLastPathComponent(p);
                if (theBucket.GetStateForPath(parentPath, true) != Bucket.PathState.Off) {
                    break;
                }
                toAdd.Add(p);
            }

            if (toRemove.Count > 0) {
                foreach (string p in toRemove) {
                    ignored.Remove(p);
                }
            }
            // Entries for the bucket root itself are dropped because part of it is being enabled.
            ignored.Remove("/");
            ignored.Remove("");

            // For each collected path, every sibling is ignored and the path itself is not, so its
            // directory becomes partly enabled; e.g. with ignored {"/a"}, a root that is not off,
            // and "/a" holding b and c, unignoring "/a/b" adds "/a/c", and the loop below removes
            // "/a", leaving {"/a/c"}.
            foreach (string p in toAdd) {
                string pathContainingP = Strings.GetStringByDeletingLastPathComponent(p);
                List<string> names = FileManager.SharedFileManager.GetContentsOfDirectory(pathContainingP, ref error);
                if (names == null) {
                    return false;
                }
                foreach (string name in names) {
                    string childPath = Strings.GetStringByAppendingPathComponent(pathContainingP, name);
                    string childRelPath = childPath.Substring(theBucket.LocalPath.Length);
                    if (childPath.Equals(p)) {
                        ignored.Remove(childRelPath);
                    } else {
                        ignored.Add(childRelPath);
                    }
                }
            }

            // Removes relPath and every ancestor entry, since each of them now contains an enabled
            // item.
            for (string p = relPath; !p.Equals("/") && !p.Equals(""); p = Strings.GetStringByDeletingLastPathComponent(p)) {
                ignored.Remove(p);
            }
            ignored.Remove("/");

            theBucket.IgnoredRelativePaths = ignored.ToList();
            return true;
        }
    }
}
