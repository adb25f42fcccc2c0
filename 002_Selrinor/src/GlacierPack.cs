/*
 * Represents one pack stored in Glacier together with its local cache file. The cache path is
 * built from the target UUID, the computer UUID, a packset name derived from the bucket UUID, and
 * the pack SHA1 split into a two-character directory plus the remainder. CachePackDataToDisk
 * writes a slice of a stream to that path. GetCachedDataForObjectAtOffset later opens the same
 * file and reads one object record at a given offset. The record starts with a name string, an
 * archive ID string and a 64-bit data size. Reads therefore depend on the file having been cached
 * first.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using Alphaleonis.Win32.Filesystem;
using log4net;

namespace Selrinor
{
    public class GlacierPack {
        private string s3BucketName;
        private string computerUUID;
        private string bucketUUID;
        private string packSetName;
        
        private string packSHA1;
        private string archiveId;
        private string localPath;   // local cache
        private ulong packSize;
        
        public GlacierPack(Target theTarget, string theS3BucketName, string theComputerUUID, string theBucketUUID, string thePackSHA1, string theArchiveId, ulong thePackSize){
            s3BucketName = theS3BucketName;
            computerUUID = theComputerUUID;
            bucketUUID = theBucketUUID;
            // Every pack of a bucket shares this packset directory name.
            packSetName = theBucketUUID + "-glacierblobs";
            packSHA1 = thePackSHA1;
            archiveId = theArchiveId;
            packSize = thePackSize;

            // packSHA1 must have at least two characters or Substring throws. For example "ab12cd"
            // gives ".../glacier_packsets/<bucket>-glacierblobs/ab/12cd".
            localPath = UserLibrary.GetArqUserLibraryPath () + "/Cache/" + theTarget.UUID + "/" + computerUUID + "/glacier_packsets/" + packSetName + "/" + packSHA1.Substring (0, 2) + "/" + packSHA1.Substring (2);
        }

        public string PackSHA1 { get { return packSHA1; } }
        public string ArchiveId { get { return archiveId; } }
        public ulong PackSize { get { return packSize; } }

        public string GetErrorDomain(){
            return "GlacierPackErrorDomain";
        }

        public bool CachePackDataToDisk(MemoryStream thePackDataStream, long offset, long length, ref FError error){
            // The parent directories are created first because the atomic write only places the
            // finished file at localPath.
            if (!FileManager.SharedFileManager.EnsureParentPathExistsForPath(localPath, ref error)) {
                return false;
            }
            // Only the bytes from offset up to offset plus length of the stream are written,
            // staged through the temp directory.
            return FileManager.SharedFileManager.WriteDataAtomicallyToFile(FileManager.SharedFileManager.GetTempDirectory(), thePackDataStream, offset, length, localPath, ref error);
        }
        
        public bool GetCachedDataForObjectAtOffset(ulong theOffset, MemoryStream theOutBuffer, ref FError error) {
            // The output buffer must be empty and at position zero, because the copied data is
            // appended to it.
            if (theOutBuffer.Length > 0 || theOutBuffer.Position > 0) {
                error = new FError(GetErrorDomain(), -1, "GlacierPack output buffer length must be zero");
                return false;
            }
            // localPath is kept in Unix form and must be converted before the file can be opened.
            string windowsPath = Strings.GetWindowsPath (localPath, ref error);
            if (windowsPath == null) {
                return false;
            }
            
            try {
                using (FileStream stream = new FileStream(windowsPath, FileMode.Open, FileAccess.Read)) {
                    // theOffset must point at the start of an object record; the ulong is cast to
                    // long.
                    stream.Position = (long)theOffset;
                    
                    // first read name and archiveId again:
                    string name = null, archiveId = null;
                    // The name and archive ID are read only to move the stream past them; this
                    // archiveId local hides the field. Because of the || operator, the second read
                    // happens only when the first succeeds.
                    if (!StringIO.Read(ref name, stream, ref error) || !StringIO.Read(ref archiveId, stream, ref error)) {
                        return false;
                    }
                    
                    ulong dataSize = 0;
                    // The size field tells the copy below how many bytes to take.
                    if (!IntegerIO.ReadUInt64(ref dataSize, stream, ref error)) {
                        return false;
                    }
                    
                    if (!Streams.CopyFromStreamToStream(stream, (long)theOffset, (long)dataSize, theOutBuffer, ref error)) {
                        return false;
                    }
                }
            } catch (Exception e) {
                // Any exception, such as a missing cache file or a bad offset, is turned into
                // error -1 and a false result.
                error = new FError(GetErrorDomain(), -1, "error reading cached pack data: " + e.Message);
                return false;
            }
            
            return true;
        }
    }
}
