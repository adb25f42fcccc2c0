/*
 * Checks that a file's current contents still produce the blob keys recorded in its backup node.
 * Process decides whether a check is needed, and Validate opens the file and starts over after a
 * pause. ValidateFileStream chunks the data, rebuilds each blob key as the repo's encryptor
 * version requires, compares it by position with the recorded key, and asks the repo to validate
 * the blob. PauseIfNecessary and the per-chunk pause poll keep the work responsive to pause
 * requests. windowsPath, set in Process, is used for status text.
 */
using System;
using System.Linq;
using System.Threading;
using System.Diagnostics;
using System.IO;
using log4net;
using System.Reflection;

namespace Selrinor {
    public class NodeValidateItem : ValidateItem {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private string path;
        private string windowsPath;
        private Stat stat;
        private string nodeName;
        private Node node;
        /// <summary>
        /// Seconds since the Dates reference date of the last pause poll. It starts at 0, so the
        /// first PauseIfNecessary call always polls.
        /// </summary>
        private double lastPauseCheck;
        
        public NodeValidateItem(string thePath, Stat theStat, string theNodeName, Node theNode) {
            this.path = thePath;
            this.stat = theStat;
            this.nodeName = theNodeName;
            this.node = theNode;
        }
        
        public string GetErrorDomain() {
            return "NodeValidateItem";
        }
        public bool Process(Repo theRepo, FileScannerDelegate theFSD, ref FError error) {
            // An abort request ends processing with error code -7 before any file access.
            if (!theFSD.FileScannerShouldContinue()) {
                error = new FError(GetErrorDomain(), -7, "abort requested");
                return false;
            }
            
            this.windowsPath = Strings.GetWindowsPath(this.path, ref error);
            if (this.windowsPath == null) {
                return false;
            }
            
            // Only a node whose mtime, mode and size still match the file is checked. A null node
            // or a stat mismatch returns true without validating.
            if (this.node != null && this.node.MTimeAndModeAndSizeMatchStat(this.stat)) {
                bool didValidate = false;
                bool containsBlobsInCache = false;
                // Validation runs when the cache check reports false or when the repo has not yet
                // validated these keys. It is skipped only when both report true.
                if (!theRepo.ContainsBlobsInCacheForBlobKeys(ref containsBlobsInCache, this.node.DataBlobKeys, ref error)) {
                    return false;
                }
                if (!containsBlobsInCache) {
                    didValidate = true;
                }
                else if (!theRepo.DidValidateBlobKeys(this.node.DataBlobKeys)) {
                    didValidate = true;
                }
                
                if (didValidate) {
                    if (!this.Validate(theRepo, theFSD, ref error)) {
                        return false;
                    }
                }
            }
            return true;
        }
        public string GetPath() {
            return this.path;
        }
        
        private bool Validate(Repo theRepo, FileScannerDelegate theFSD, ref FError error) {
            log.Debug("validating objects for " + this.path);
            bool ret = true;
            // Zero-length files are never opened and count as valid, so their blob key count is
            // never compared.
            if (this.stat.Length > 0) {
                // The body runs once unless ValidateFileStream reports a pause. In that case the
                // stream is disposed and a new one opened, so validation starts again from the
                // first chunk.
                while (true) {
                    if (!this.PauseIfNecessary(theFSD, ref error)) {
                        break;
                    }
                    using (FileStream fileStream = FileManager.SharedFileManager.CreateFileInputStream(this.path, ref error)) {
                        if (fileStream == null) {
                            log.Error("CreateFileInputStream failed: " + error.Description);
                            return false;
                        }
                        FError err = null;
                        if (this.ValidateFileStream(fileStream, theRepo, theFSD, ref err)) {
                            break;
                        }
                        else {
                            // Code -14 is the value ValidateFileStream sets on a pause request.
                            // Continuing re-runs PauseIfNecessary and reopens the file; any other
                            // code is returned as the failure.
                            if (err.Code == -14) {
                                log.Debug("pause was requested");
                                continue;
                            }
                            else {
                                error = err;
                                ret = false;
                            }
                        }
                    }
                    break;
                }
            }
                
            return ret;
        }
        
        /// <summary>
        /// Walks the file chunk by chunk, with index i over the node's DataBlobKeys. Each chunk
        /// must yield exactly the key at the same position, and the chunk count must equal the key
        /// count. Example: with 3 recorded keys, a fourth chunk fails with -36 at i = 3, while a
        /// file giving only 2 chunks fails with -1 when the chunker runs out.
        /// </summary>
        private bool ValidateFileStream(FileStream theFileStream, Repo theRepo, FileScannerDelegate theFSD, ref FError error) {
            bool ret = true;
            
            SynchronousChunker chunker = new SynchronousChunker(theFileStream);
            int i = 0;
            // The three buffers are created once with a large initial capacity and emptied with
            // SetLength(0) before each use, so every chunk reuses them.
            using (MemoryStream chunkMS = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                using (MemoryStream compressedMS = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                    using (MemoryStream cryptedMS = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
                        while (true) {
                            bool theShouldPause = false;
                            string theStatusString = null;
                            int thePercentComplete = 100;
                            // A pause is polled before every chunk. A request ends this pass with
                            // code -14, which Validate treats as a restart rather than a failure.
                            if (!theFSD.FileScannerPauseWasRequested(ref theShouldPause, ref theStatusString, ref thePercentComplete, ref error)) {
                                log.Error("FileScannerPauseWasRequested failed");
                                ret = false;
                                break;
                            }
                            else if (theShouldPause) {
                                log.Debug("pause requested; aborting upload");
                                error = new FError(GetErrorDomain(), -14, "pause requested");
                                ret = false;
                                break;
                            }
                            bool moreChunks = false;
                            if (!chunker.HasMoreChunks(ref moreChunks, ref error)) {
                                ret = false;
                                break;
                            }
                            // The key count is compared only here, at the end. An extra chunk is
                            // caught earlier by the index check below.
                            if (!moreChunks) {
                                log.Debug("no more chunks for " + this.path);
                                if (i != this.node.DataBlobKeys.Count) {
                                    error = new FError(GetErrorDomain(), -1, "blob key count doesn't match");
                                    ret = false;
                                    break;
                                }
                                else {
                                    break;
                                }
                            }
                            chunkMS.SetLength(0);
                            log.Debug("getting next chunk of " + this.path);
                            if (!chunker.GetNextChunk(thePercentComplete, chunkMS, ref error)) {
                                log.Debug("GetNextChunk failed");
                                ret = false;
                                break;
                            }
                            log.Debug("got next chunk: " + compressedMS.Length + " bytes");
                            if (i >= this.node.DataBlobKeys.Count) {
                                error = new FError(GetErrorDomain(), -36, "blob key #" + i + " for " + this.path + " doesn't match");
                                ret = false;
                                break;
                            }
                            BlobKey theBlobKey = null;
                            // Version 1 keys are computed over compressed-then-encrypted bytes,
                            // using the compression type stored in the recorded key. Other
                            // versions derive the key from the raw chunk with
                            // Repo.DefaultBlobKeyCompressionType.
                            if (theRepo.ObjectEncryptorVersion == 1) {
                                compressedMS.SetLength(0);
                                if (!MemoryStreams.CompressIntoBuffer(chunkMS, 0, chunkMS.Length, this.node.DataBlobKeys[i].CompressionType, compressedMS, ref error)) {
                                    ret = false;
                                    break;
                                }
                                cryptedMS.SetLength(0);
                                if (!theRepo.EncryptV1DataIntoBuffer(compressedMS, 0, compressedMS.Length, cryptedMS, ref error)) {
                                    ret = false;
                                    break;
                                }
                                theBlobKey = theRepo.GetBlobKeyForV1Data(cryptedMS, 0, cryptedMS.Length, this.node.DataBlobKeys[i].CompressionType);
                            }
                            else {
                                theBlobKey = theRepo.GetBlobKeyForV2Data(chunkMS, 0, chunkMS.Length, Repo.DefaultBlobKeyCompressionType);
                            }
                            // A mismatch is reported with code -36 and the key's position, even
                            // though the file's stat matched the node.
                            if (!theBlobKey.Equals(this.node.DataBlobKeys[i])) {
                                error = new FError(GetErrorDomain(), -36, "blob key #" + i + " for " + this.path + " doesn't match");
                                ret = false;
                                break;
                            }
                            // For version 1, the repo validation call gets compressed and
                            // encrypted bytes. For other versions it gets the chunk compressed
                            // with the rebuilt key's compression type, plus a scratch buffer.
                            if (theRepo.ObjectEncryptorVersion == 1) {
                                compressedMS.SetLength(0);
                                if (!MemoryStreams.CompressIntoBuffer(chunkMS, 0, chunkMS.Length, this.node.DataBlobKeys[i].CompressionType, compressedMS, ref error)) {
                                    ret = false;
                                    break;
                                }
                                cryptedMS.SetLength(0);
                                if (!theRepo.EncryptV1DataIntoBuffer(compressedMS, 0, compressedMS.Length, cryptedMS, ref error)) {
                                    ret = false;
                                    break;
                                }
                                bool validateResult = false;
                                if (!theRepo.ValidateBlobKeyAndV1CompressedEncryptedData(theBlobKey, cryptedMS, 0, cryptedMS.Length, ref validateResult, (DataTransferDelegate)null, ref error)) {
                                    ret = false;
                                    break;
                                }
                            }
                            else {
                                compressedMS.SetLength(0);
                                if (!MemoryStreams.CompressIntoBuffer(chunkMS, 0, chunkMS.Length, theBlobKey.CompressionType, compressedMS, ref error)) {
                                    ret = false;
                                    break;
                                }
                                bool validateResult = false;
                                cryptedMS.SetLength(0);
                                if (!theRepo.ValidateBlobKeyAndV2CompressedData(theBlobKey, compressedMS, 0, compressedMS.Length, cryptedMS, ref validateResult, (DataTransferDelegate)null, ref error)) {
                                    ret = false;
                                    break;
                                }
                            }
                            // i advances only after a chunk's key has matched and its validation
                            // call has succeeded.
                            i++;
                        }
                    }
                }
            }
            return ret;
        }
        
        /// <summary>
        /// Polls the delegate for a pause at most once every 2 seconds and sleeps in 1-second steps
        /// while a pause is requested. Returns false only when a delegate call fails.
        /// </summary>
        public bool PauseIfNecessary(FileScannerDelegate theFSD, ref FError error) {
            double now = Dates.TimeIntervalSinceReferenceDate(DateTime.UtcNow);
            if (now - this.lastPauseCheck < 2) {
                return true;
            }
            this.lastPauseCheck = now;

            bool alreadyPaused = false;
            while (true) {
                bool shouldPause = false;
                string theStatusString = null;
                HTTPThrottle speedLimitCallback = null;
                int percentCompleted = 100;
                if (!theFSD.FileScannerPauseWasRequested(ref shouldPause, ref theStatusString, ref percentCompleted, ref error)) {
                    return false;
                }
                else if (!shouldPause) {
                    // The status is reset only if a pause actually happened during this call. An
                    // unpaused poll posts nothing.
                    if (alreadyPaused) {
                        // We were paused from the last iteration.  Clear the status.
                        if (!theFSD.FileScannerStatusDidChange("Validating latest backup record of " + this.windowsPath, (string)null, 0, false, 0, 0, ref speedLimitCallback, ref error)) {
                            return false;
                        }
                    }
                    break;
                }
                else {
                    // The pause status string is posted once, when the pause begins, not on every
                    // 1-second poll.
                    if (!alreadyPaused) {
                        alreadyPaused = true;
                        log.Info("validation paused");
                        if (!theFSD.FileScannerStatusDidChange(theStatusString, (string)null, 0, false, 0, 0, ref speedLimitCallback, ref error)) {
                            return false;
                        }
                    }
                    Thread.Sleep(1000);		// Sleep for awhile so we don't spin-wait.
                }
            }
            return true;
        }
    }
}
