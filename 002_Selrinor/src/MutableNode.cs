/*
 * Builds Node instances straight from in-memory values rather than from a stream. One constructor
 * copies every metadata field of a file node. One wraps a single tree blob key as a tree node. One
 * derives a file node from a Stat. All three set tree version 22, the same version Node's Stat
 * constructor uses, so WriteToStream and Equals treat these nodes like the others. Any field a
 * constructor does not set keeps its default of zero, null or false.
 */
using System.Reflection;

namespace Selrinor {
    public class MutableNode : Node {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Assigns each argument to the inherited field of the same meaning and checks none of
        /// them. The key list is stored as the given reference, so later changes the caller makes
        /// to that list show up in this node.
        /// </summary>
        public MutableNode(System.Collections.Generic.List<BlobKey> theDataBlobKeys, ulong theUncompressedDataSize, BlobKey theXattrsBlobKey, ulong theXattrsSize, BlobKey theAclBlobKey, int theUid, int theGid, int theMode, long theMtime_sec, long theMtime_nsec, long theFlags, int theSt_dev, int theSt_ino, uint theSt_nlink, int theSt_rdev, long theCtime_sec, long theCtime_nsec, long theSt_blocks, uint theSt_blksize, int theFinderFlags, int theExtendedFinderFlags, string theFinderFileType, string theFinderFileCreator, long theCreateTime_sec, long theCreateTime_nsec, bool theIsFileExtensionHidden) {
            this.treeVersion = 22;
            this.isTree = false;
            this.dataBlobKeys = theDataBlobKeys;
            this.uncompressedDataSize = theUncompressedDataSize;
            this.xattrsBlobKey = theXattrsBlobKey;
            this.xattrsSize = theXattrsSize;
            this.aclBlobKey = theAclBlobKey;
            this.uid = theUid;
            this.gid = theGid;
            this.mode = theMode;
            this.mtime_sec = theMtime_sec;
            this.mtime_nsec = theMtime_nsec;
            this.flags = theFlags;
            this.finderFlags = theFinderFlags;
            this.extendedFinderFlags = theExtendedFinderFlags;
            this.finderFileType = theFinderFileType;
            this.finderFileCreator = theFinderFileCreator;
            this.isFileExtensionHidden = theIsFileExtensionHidden;
            this.st_dev = theSt_dev;
            this.st_ino = theSt_ino;
            this.st_nlink = theSt_nlink;
            this.st_rdev = theSt_rdev;
            this.ctime_sec = theCtime_sec;
            this.ctime_nsec = theCtime_nsec;
            this.createTime_sec = theCreateTime_sec;
            this.createTime_nsec = theCreateTime_nsec;
            this.st_blocks = theSt_blocks;
            this.st_blksize = theSt_blksize;
        }
        
        /// <summary>
        /// The list holds exactly one key, which Node.TreeBlobKey returns as element 0. No stat
        /// metadata is set, so uid, mode, times and the rest stay zero.
        /// </summary>
        public MutableNode(BlobKey theDataBlobKey, bool theTreeContainsMissingItems, ulong theUncompressedDataSize) {
            this.treeVersion = 22;
            this.isTree = true;
            this.treeContainsMissingItems = theTreeContainsMissingItems;
            this.uncompressedDataSize = theUncompressedDataSize;
            this.dataBlobKeys = new System.Collections.Generic.List<BlobKey>();
            this.dataBlobKeys.Add(theDataBlobKey);
        }
        
        public MutableNode(System.Collections.Generic.List<BlobKey> theDataBlobKeys, ulong theUncompressedFileSize, Stat theFileInfo) {
            this.treeVersion = 22;
            this.isTree = false;
            this.uncompressedDataSize = theUncompressedFileSize;
            this.dataBlobKeys = theDataBlobKeys;
            // Reparse points get S_IFLNK and all other entries get S_IFREG, so this constructor
            // never leaves mode at 0.
            if (theFileInfo.IsReparsePoint) {
                this.mode = Node.S_IFLNK;
            } else {
                this.mode = Node.S_IFREG;
            }
            // A failed conversion is only logged, which leaves mtime_sec at 0 and lets
            // construction go on.
            try {
                this.mtime_sec = (long) Dates.TimeIntervalSince1970(theFileInfo.LastWriteTimeUtc);
            }
            catch (System.Exception e) {
                log.Error("failed to get last write time for " + theFileInfo.Name + ": " + e);
            }
            // Only whole seconds are taken from the Stat, so the nanosecond part is always 0.
            this.mtime_nsec = 0;
            // CreationTimeUtc fills the ctime fields, and this is the value Node.CtimeMatchesStat
            // compares against later.
            try {
                this.ctime_sec = (long) Dates.TimeIntervalSince1970(theFileInfo.CreationTimeUtc);
            }
            catch (System.Exception e) {
                log.Error("failed to get last write time for " + theFileInfo.Name + ": " + e);
            }
            this.ctime_nsec = 0;
        }
    }
}
