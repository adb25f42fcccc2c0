/*
 * Runs one background thread that pulls upload items from an UploadQueueReader and reports each
 * outcome back to the BucketFileScanner. For a file chunk it rereads the byte range from disk and
 * recomputes its blob key. It uploads only when that key still matches the one recorded in the
 * item, and reports a mismatch or a code -4 read error as a modified item instead. The three
 * reusable buffers belong to this worker's thread and are disposed when Run exits.
 */
using System;
using System.IO;
using System.Threading;
using log4net;
using System.Reflection;

namespace Selrinor
{
	public class UploadQueueWorker
	{
		private static readonly ILog		log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		private BucketFileScanner		bucketFileScanner;
		private UploadQueueReader		reader;
		private Repo					repo;
		/// <summary>
		/// Held weakly; Target is cast to FileScannerDelegate each time it is used.
		/// </summary>
		private WeakReference			fileScannerDelegate;
		private MemoryStream			fileDataBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE); // 6MB buffers
		private MemoryStream			compressedDataBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
		private MemoryStream			encryptedDataBuffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
		
		public UploadQueueWorker(BucketFileScanner theBFS, UploadQueueReader theUploadQueueReader, Repo theRepo, FileScannerDelegate theFSD, string theThreadName) {
			this.bucketFileScanner = theBFS;
			this.reader = theUploadQueueReader;
			this.repo = theRepo;
			this.fileScannerDelegate = new WeakReference(theFSD);
			
			
			// The thread is started from the constructor, and IsBackground keeps it from holding
			// the process open.
			Thread thread = new Thread(this.Run);
			thread.Name = theThreadName;
            thread.IsBackground = true;
			thread.Start();
		}
		
		public string GetErrorDomain() {
			return "UploadQueueWorkerErrorDomain";
		}
		
		/// <summary>
		/// The loop ends when the delegate says to stop, when the reader returns error -4, or when
		/// a scanner callback returns false. Other reader errors are only logged, and exceptions
		/// are caught and logged, so in both cases the loop goes on to the next item.
		/// </summary>
		private void Run() {
			UploadQueueWorker.log.Debug("upload queue worker thread started");
			while (true) {
				try {
					FError error = null;
                    if (!((FileScannerDelegate) this.fileScannerDelegate.Target).FileScannerShouldContinue()) {
						UploadQueueWorker.log.Debug("abort requested: " + error);
						break;
					}
					
					UploadQueueItem item = this.reader.GetNextItem(ref error);
					if (item == null) {
						if (error.IsErrorWithDomainAndCode(this.reader.GetErrorDomain(), -4)) {
							// no more items
							UploadQueueWorker.log.Debug("no more items; exiting thread");
							break;
						}
						UploadQueueWorker.log.Error("error reading item from queue: " + error);
					} else {
						FError tempErr = null;
						UploadQueueWorker.log.Debug("got UploadQueueItem: " + item);
						if (!this.ProcessItem(item, ref error)) {
							if (!this.bucketFileScanner.UploadQueueWorkerDidFailToProcessItem(item, error, ref tempErr)) {
								UploadQueueWorker.log.Error("unexpected error (exiting thread): " + tempErr);
								break;
							}
						} else {
							if (!this.bucketFileScanner.UploadQueueDidProcessItem(item, ref tempErr)) {
								UploadQueueWorker.log.Error("unexpected error (exiting thread): " + tempErr);
								break;
							}
						}
					}
					UploadQueueWorker.log.Debug("processed " + item);
				} catch (Exception e) {
					UploadQueueWorker.log.Error("unexpected exception in UploadQueueWorker.Run: " + e.ToString());
					UploadQueueWorker.log.Error("stack trace: " + e.StackTrace);
				}
			}
			// The scanner is told this worker finished before its buffers are disposed, whatever
			// ended the loop.
			this.bucketFileScanner.UploadQueueWorkerDidFinish();
			this.fileDataBuffer.Dispose();
			this.fileDataBuffer = null;
			this.compressedDataBuffer.Dispose();
			this.compressedDataBuffer = null;
			this.encryptedDataBuffer.Dispose();
			this.encryptedDataBuffer = null;
			UploadQueueWorker.log.Debug(Thread.CurrentThread.Name + " exiting");
		}

		/// <summary>
		/// Only file chunks are handled here; any other type, a sentinel included, fails with error
		/// -1.
		/// </summary>
		private bool ProcessItem(UploadQueueItem uqi, ref FError error) {
			if (uqi.ItemType.Equals(UploadQueueItem.UploadQueueItemType.UploadQueueItemTypeFileChunk)) {
				if (!this.ProcessFileChunkItem(uqi, ref error)) {
					return false;
				}
			} else {
				error = new FError(this.GetErrorDomain(), -1, "unknown UploadQueueItem type " + uqi.ItemType);
				return false;
			}
			return true;
		}
		
		private bool ProcessFileChunkItem(UploadQueueItem uqi, ref FError error) {
			try {
				Stream ifs = FileManager.SharedFileManager.CreateFileInputStream(uqi.Path, ref error);
				if (ifs == null) {
					return false;
				}
				using (ifs) {
					// Truncating reuses the buffer's existing capacity for each chunk.
					this.fileDataBuffer.SetLength(0);
					if (!Streams.CopyFromStreamToStream(ifs, (long)uqi.Offset, (long)uqi.Length, this.fileDataBuffer, ref error)) {
						// A copy error with code -4 is not a failure: the item is reported as
						// modified and the method still returns true.
						if (error.Code != -4) {
							return false;
						}
						this.bucketFileScanner.UploadQueueItemWasModified(uqi);
					} else {
						BlobKey dataBlobKey = null;
						// Version 1 repos key the blob on the compressed and then encrypted bytes,
						// so both steps must run before the key can be compared. Other versions
						// key on the raw data and hand it, with the two emptied buffers, to
						// PutBlobKeyAndV2Data.
						if (this.repo.ObjectEncryptorVersion == 1) {
							this.compressedDataBuffer.SetLength(0);
							if (!MemoryStreams.CompressIntoBuffer(this.fileDataBuffer, 0, this.fileDataBuffer.Length, Repo.DefaultBlobKeyCompressionType, this.compressedDataBuffer, ref error)) {
								return false;
							}
							this.encryptedDataBuffer.SetLength(0);
							if (!repo.EncryptV1DataIntoBuffer(this.compressedDataBuffer, 0, this.compressedDataBuffer.Length, this.encryptedDataBuffer, ref error)) {
								return false;
							}
							dataBlobKey = repo.GetBlobKeyForV1Data(this.encryptedDataBuffer, 0, this.encryptedDataBuffer.Length, Repo.DefaultBlobKeyCompressionType);
						} else {
							dataBlobKey = repo.GetBlobKeyForV2Data(this.fileDataBuffer, 0, this.fileDataBuffer.Length, Repo.DefaultBlobKeyCompressionType);
						}
						if (!dataBlobKey.SHA1.Equals(uqi.BlobKey.SHA1)) {
							// the file was changed since we created the item, skip it (it will be handled in a new UploadQueueItem)
							this.bucketFileScanner.UploadQueueItemWasModified(uqi);
						} else {
							log.Debug("uploading " + uqi);
							bool packSetFinished = false;
							if (this.repo.ObjectEncryptorVersion == 1) {
								if (!repo.PutBlobKeyAndV1CompressedEncryptedData(dataBlobKey, this.encryptedDataBuffer, 0, this.encryptedDataBuffer.Length, ref packSetFinished, this.fileScannerDelegate.Target as FileScannerDelegate, ref error)) {
									return false;
								}
							} else {
								this.compressedDataBuffer.SetLength(0);
								this.encryptedDataBuffer.SetLength(0);
								if (!repo.PutBlobKeyAndV2Data(dataBlobKey, this.fileDataBuffer, 0, this.fileDataBuffer.Length, 
								    this.compressedDataBuffer, this.encryptedDataBuffer, 
								    ref packSetFinished, this.fileScannerDelegate.Target as FileScannerDelegate, ref error)) {
									return false;
								}
							}
                            log.Debug("backed up: " + uqi.Path + ":" + uqi.Offset + "-" + (uqi.Offset + uqi.Length) + " blobkey: " + dataBlobKey);
						}
					}
				}
				return true;
			} catch (Exception e) {
				log.Debug("exception in ProcessFileChunkItem: " + e.Message + "; " + e.StackTrace);
				error = new FError(GetErrorDomain(), -1, e.Message);
				return false;
			}
		}
	}
}
