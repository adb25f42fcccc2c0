/*
 * Locates, downloads, caches and parses pack index files stored under a computer's packsets folder
 * in S3. GetGlacierPackIndexes lists a pack set's folder and creates one instance per index file
 * name without downloading anything. MakeLocal copies the index into the local cache if it is not
 * already there. ReadFile parses the cached copy once, filling the entry list, archive id and pack
 * size that the public getters return. GetAllPackIndexEntries runs both steps in that order.
 * GetArchiveId and GetPackSize only read, so the cached file must already exist.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using log4net;
using System.Collections.Generic;

namespace Selrinor {
    public class GlacierPackIndex {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        private S3Service s3;
        private string s3BucketName;
        private string computerUUID;
        private PackId packId;
        private string s3Path;
        private string localPath;
        /// <summary>
        /// Parsed entries. This is non-null only after a complete ReadFile, and it then acts as the
        /// cache flag, so the file is not parsed again.
        /// </summary>
        private List<PackIndexEntry> pies;
        private string archiveId;
        private UInt64 packSize;
        
        /// <summary>
        /// Example: bucket "b", computer "c", pack set "p" and SHA-1 "abc" give
        /// "/b/c/packsets/p/abc.index".
        /// </summary>
        public static string GetS3Path(string theS3BucketName, string theComputerUUID, PackId thePackId) {
            return "/" + theS3BucketName + "/" + theComputerUUID + "/packsets/" + thePackId.PackSetName + "/" + thePackId.PackSHA1 + ".index";
        }
        /// <summary>
        /// The first two characters of the SHA-1 become a subdirectory, so SHA-1 "abcdef" in pack
        /// set "p" is cached as .../p/ab/cdef.index under the target's UUID folder.
        /// </summary>
        public static string GetLocalPath(Target theTarget, string theComputerUUID, PackId thePackId) {
            return UserLibrary.GetArqUserLibraryPath() + "/Cache/" + theTarget.UUID + "/" + theComputerUUID + "/" + thePackId.PackSetName + "/" + thePackId.PackSHA1.Substring(0, 2) + "/" + thePackId.PackSHA1.Substring(2) + ".index";
        }

        /// <summary>
        /// Returns null with error set if the S3 listing fails. Names that are not word characters
        /// followed by ".index" are skipped, so only index files become instances.
        /// </summary>
        public static List<GlacierPackIndex> GetGlacierPackIndexes(Target theTarget, S3Service theS3,
                                                                  string theS3BucketName, string theComputerUUID, string thePackSetName,
                                                                  TargetConnectionDelegate theTCD, ref FError error) {
            List<GlacierPackIndex> ret = new List<GlacierPackIndex>();
            
            string s3Path = "/" + theS3BucketName + "/" + theComputerUUID + "/packsets/" + thePackSetName;
            bool folderExists = false;
            Dictionary<string, Item> indexItems = theS3.GetItemsByName(null, s3Path, theTCD, ref folderExists, ref error);
            if (indexItems == null) {
                return null;
            }
            foreach(Item indexItem in indexItems.Values) {
                Match match = Regex.Match(indexItem.Name, @"^(\w+)\.index$");
                if (match.Success) {
                    string packSHA1 = match.Groups[1].Value;
                    PackId packId = new PackId(thePackSetName, packSHA1);
                    GlacierPackIndex gpi = new GlacierPackIndex(theTarget, theS3, theS3BucketName, theComputerUUID, packId);
                    ret.Add(gpi);
                }
            }
            return ret;
        }
        
        public GlacierPackIndex(Target theTarget, S3Service theS3, string theS3BucketName, string theComputerUUID, PackId thePackId) {
            s3 = theS3;
            s3BucketName = theS3BucketName;
            computerUUID = theComputerUUID;
            packId = thePackId;
            s3Path = GlacierPackIndex.GetS3Path(s3BucketName, computerUUID, packId);
            localPath = GlacierPackIndex.GetLocalPath(theTarget, computerUUID, packId);
        }
        
        public PackId PackId {
            get {
                return packId;
            }
        }
        
        public string GetArchiveId(ref FError error) {
            if (!ReadFile(ref error)) {
                return null;
            }
            return archiveId;
        }
        
        public bool GetPackSize(ref UInt64 thePackSize, ref FError error) {
            if (!ReadFile(ref error)) {
                return false;
            }
            thePackSize = packSize;
            return true;
        }

        public string GetErrorDomain() {
            return "GlacierPackIndexErrorDomain";
        }
        
        /// <summary>
        /// Returns true at once if the cache file exists, without checking its contents. Otherwise
        /// the whole object (offset 0, length -1) is read into memory. Transient errors are retried
        /// at once in a loop that ends only on success or a non-transient error, which is returned.
        /// A successful read is written to localPath.
        /// </summary>
        public bool MakeLocal(TargetConnectionDelegate theTCD, ref FError error) {
            if (!FileManager.SharedFileManager.ItemExistsAtPath(localPath)) {
                while (true) {
                    log.Debug("packset " + packId + ": making pack index " + packId + " local");
                    FError myError = null;
                    using (MemoryStream stream = new MemoryStream()) {
                        if (!s3.GetContentsOfRangeOfFileItem(null, 0, -1, s3Path, stream, null, theTCD, ref myError)) {
                            if (!myError.IsTransientError()) {
                                log.Error("error getting S3 pack index " + s3Path + ": " + myError);
                                error = myError;
                                return false;
                            } else {
                                log.Warn("network error making pack index " + s3Path + " local (retrying): " + myError);
                                // A leftover file at localPath is removed before retrying so that
                                // a later existence check cannot take it for a complete index. A
                                // failure to delete it is only logged, and the retry goes ahead.
                                if (FileManager.SharedFileManager.ItemExistsAtPath(localPath) && !FileManager.SharedFileManager.RemoveItemAtPath(localPath, ref myError)) {
                                    log.Error("error deleting incomplete downloaded pack index " + localPath + ": " + myError);
                                }
                                continue;
                            }
                        }
                        if (!SavePackIndex(stream, 0, stream.Length, ref error)) {
                            return false;
                        }
                        break;
                    }
                }
            }
            return true;
        }
        
        /// <summary>
        /// Downloads the index if needed, then parses it; returns null with error set if either
        /// step fails.
        /// </summary>
        public List<PackIndexEntry> GetAllPackIndexEntries(TargetConnectionDelegate theTCD, ref FError error) {
            if (!MakeLocal(theTCD, ref error)) {
                return null;
            }
            if (!ReadFile(ref error)) {
                return null;
            }
            return pies;
        }
        
        /// <summary>
        /// Creates the parent directories, then writes the stream range to localPath through the
        /// shared temp directory.
        /// </summary>
        private bool SavePackIndex(MemoryStream stream, long offset, long length, ref FError error) {
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(localPath, ref error)) {
                return false;
            }

            bool ret = FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), stream, offset, length, localPath, ref error);
            if (!ret) {
                log.Error("error making pack " + packId + " local at " + localPath + ": " + error.ToString());
            }
            return ret;
        }
        /// <summary>
        /// Parses the cached index into pies, archiveId and packSize. The layout read is a 4-byte
        /// magic number, a 4-byte version that must be 2, 256 four-byte fan-out values, one 40-byte
        /// record per object, the archive id string and an 8-byte pack size. A read failure returns
        /// false, and an exception such as a missing file becomes a GlacierPackIndexErrorDomain
        /// error.
        /// </summary>
        private bool ReadFile(ref FError error) {
            if (pies != null) {
                return true;
            }
            List<PackIndexEntry> thePies = new List<PackIndexEntry>();
            string windowsPath = Strings.GetWindowsPath(localPath, ref error);
            if (windowsPath == null) {
                return false;
            }
            try {
                using (FileStream fileInputStream = new FileStream(windowsPath, FileMode.Open, FileAccess.Read)) {

                    uint magic = 0;
                    if (!IntegerIO.ReadUInt32(ref magic, fileInputStream, ref error)) {
                        return false;
                    }
                    // A file whose first value is not this constant is rejected before anything
                    // else is read.
                    if (magic != 4285812579u) {
                        error = new FError(GetErrorDomain(), -1, "unexpected index magic number");
                        return false;
                    }
                    uint indexVersion = 0;
                    if (!IntegerIO.ReadUInt32(ref indexVersion, fileInputStream, ref error)) {
                        return false;
                    }
                    if (indexVersion != 2u) {
                        error = new FError(GetErrorDomain(), -1, "unexpected index version");
                        return false;
                    }
                    uint fanoutValue = 0;
                    // Only the last fan-out value is kept, and it is taken as the total object
                    // count; the other 255 are read just to advance the stream.
                    for (int i = 0; i < 256; i++) {
                        if (!IntegerIO.ReadUInt32(ref fanoutValue, fileInputStream, ref error)) {
                            return false;
                        }
                    }
                    //  A 256-entry fan-out table just before the object names that narrows down the set of objects
                    //  to search based on the first byte of their SHA-1 value:

                    uint objectCount = fanoutValue;

                    // Each record is an 8-byte data offset, an 8-byte data length, a 20-byte
                    // object SHA-1 and 4 further bytes that are skipped; the SHA-1 is kept as a
                    // string through Strings.HexStringWithBytes.
                    for (uint offsetBase = 0; offsetBase < objectCount; offsetBase++) {
                        ulong dataOffset = 0;
                        if (!IntegerIO.ReadUInt64(ref dataOffset, fileInputStream, ref error)) {
                            return false;
                        }
                        ulong dataLength = 0;
                        if (!IntegerIO.ReadUInt64(ref dataLength, fileInputStream, ref error)) {
                            return false;
                        }
                        byte[] objectSHA1 = Streams.ReadExactly(fileInputStream, 20, ref error);
                        if (objectSHA1 == null) {
                            return false;
                        }
                        //  4-byte length of the namelength + name (up to the nearest multiple of 8)
                        if (Streams.ReadExactly(fileInputStream, 4, ref error) == null) {
                            return false;
                        }
                        string theS3ObjectSHA1 = Strings.HexStringWithBytes(objectSHA1);
                        PackIndexEntry packIndexEntry = new PackIndexEntry(packId, dataOffset, dataLength, theS3ObjectSHA1);
                        thePies.Add(packIndexEntry);
                    }

                    if (!StringIO.Read(ref archiveId, fileInputStream, ref error)) {
                        return false;
                    }
                    if (!IntegerIO.ReadUInt64(ref packSize, fileInputStream, ref error)) {
                        return false;
                    }
                }
            } catch (Exception e) {
                log.Debug("exception in GlacierPackIndex.ReadFile: " + e.Message + "; " + e.StackTrace);
                error = new FError(GetErrorDomain(), -1, "error reading pack index file: " + e.Message);
                return false;
            }
            // pies is set only after every field has been parsed, so a failed parse leaves it null
            // and the next call reads the file again.
            pies = thePies;
            return true;
        }
    }
}
