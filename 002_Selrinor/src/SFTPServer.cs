/*
 * Disposable SFTP session that works on remote paths. It lists directories into name-keyed Items,
 * creates directories and files, reads byte ranges, renames, removes files, computes a remote
 * file's SHA-1 and queries free space. Each operation reports failure through a ref FError, tied
 * to GetErrorDomain's domain.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor {
    public interface SFTPServer : IDisposable {
        string GetErrorDomain();
        string GetWorkingDirectory(ref FError error);
        Dictionary<string, Item> GetItemsByName(Item theItem, string theDirectoryPath, ref FError error);
        bool CreateDirectory(string thePath, ref FError error);
        /// <summary>
        /// Fills exists, isDir, dataSize and lastModifiedUtc by ref, so the bool return stays
        /// separate from the existence answer.
        /// </summary>
        bool FileExistsAtPath(ref bool exists, string thePath, ref bool isDir, ref ulong dataSize, ref DateTime lastModifiedUtc, ref FError error);
        bool GetContentsOfRangeOfFileItem(Item theItem, long theOffset, long theLength, string theFullPath, MemoryStream theOutBuffer, DataTransferDelegate theDTD, ref FError error);
        /// <summary>
        /// Only the offset and length range of stream is written to theFullPath.
        /// </summary>
        bool CreateFile(MemoryStream stream, long offset, long length, string theFullPath, DataTransferDelegate theDTD, ref FError error);
        byte[] ComputeSHA1OfFile(string theFullPath, ref FError error);
        bool RenameItem(string theFromPath, string theToPath, ref FError error);
        bool RemoveFileAtPath(string theFullPath, ref FError error);
        ulong? GetFreeBytesAtPath(string thePath, ref FError error);
    }
}
