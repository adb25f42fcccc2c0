/*
 * Collects objects keyed by hex SHA1 into one in-memory buffer and writes them out as a new pack
 * plus its index. Each added object is appended to the buffer and located by a PackBuilderEntry,
 * and reads copy that range back out. A builder made through NewPackBuilder for S3 storage first
 * reloads every object of its source pack, so that the new pack can replace it. Commit serializes
 * the entries through WriteIndexAndPack and names the pack after the hash of the pack bytes. It
 * stores the pack and then the index through the Fark, and afterwards deletes the loaded source
 * pack. Work on the buffer is done while holding a lock on the buffer itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Linq;

namespace Selrinor
{
	public class PackBuilder : IDisposable
	{
		static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Store that supplies source pack and index data, and that receives new packs and indexes
		/// and the deletions of replaced ones.
		/// </summary>
		Fark fark;
		Bucket.StorageType storageType;
		string packSetName;
		bool savePacksToCache;
		/// <summary>
		/// Holds the pack whose objects were loaded by Init. It stays null for the public
		/// constructor, for non-S3 storage and after a failed load, and Commit deletes this pack
		/// once its replacement is stored.
		/// </summary>
		PackId sourcePackId;
		/// <summary>
		/// Set by every successful AddData, including the ones made while loading the source pack;
		/// Init resets it only when that load fails.
		/// </summary>
		bool modified;
		/// <summary>
		/// Holds the concatenated bytes of every added object, which entries address by offset. The
		/// same object serves as the lock for all buffer access.
		/// </summary>
		MemoryStream buffer = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE);
		/// <summary>
		/// Maps each hex SHA1 to its byte range in the buffer. This key set alone decides which
		/// objects Commit writes.
		/// </summary>
		Dictionary<string,PackBuilderEntry> entriesBySHA1 = new Dictionary<string, PackBuilderEntry>();

		/// <summary>
		/// Starts empty and with no source pack, so Commit never deletes anything for a builder
		/// made here.
		/// </summary>
		public PackBuilder(Fark theFark, Bucket.StorageType theStorageType, string thePackSetName, bool theSavePacksToCache)
		{
			fark = theFark;
			storageType = theStorageType;
			packSetName = thePackSetName;
			savePacksToCache = theSavePacksToCache;
		}
		
		/// <summary>
		/// A failed source-pack load inside Init is absorbed and the builder starts empty; that
		/// failure does not set the error passed in here.
		/// </summary>
		public static PackBuilder NewPackBuilder(Fark theFark, Bucket.StorageType theStorageType, string thePackSetName, PackId theSourcePackId, ObjectEncryptor theObjectEncryptor, bool theSavePacksToCache, ref FError error) {
			return new PackBuilder().Init(theFark, theStorageType, thePackSetName, theSourcePackId, theObjectEncryptor, theSavePacksToCache, ref error);
		}
		
		PackBuilder() {
			
		}

		PackBuilder Init(Fark theFark, Bucket.StorageType theStorageType, string thePackSetName, PackId theSourcePackId, ObjectEncryptor theObjectEncryptor, bool theSavePacksToCache, ref FError error) {
			fark = theFark;
			storageType = theStorageType;
			packSetName = thePackSetName;
			savePacksToCache = theSavePacksToCache;

			// Only S3 packs are reloaded; for any other storage type, sourcePackId stays null.
			if (theStorageType != Bucket.StorageType.S3) {
				// if the source pack is local (because this bucket is local) then just start empty.
				log.Debug("not loading source pack entries becuase source pack is not S3 storage class");
			} else {
				sourcePackId = theSourcePackId;
				FError loadError = null;
				// On failure, everything the partial load added is discarded: the entries, the
				// buffer bytes and the modified flag. sourcePackId is dropped as well, so Commit
				// will not delete a pack that could not be read.
				if (!AddSourcePackEntries(theObjectEncryptor, ref loadError)) {
					// Not fatal - just start empty.
					sourcePackId = null;
					entriesBySHA1.Clear();
					lock(buffer) {
						buffer.SetLength(0);
					}
					modified = false;
				}
			}
			return this;
		}

		public string GetErrorDomain() {
			return "PackBuilderErrorDomain";
		}

		/// <summary>
		/// Counts every byte ever appended, including those of entries forgotten by
		/// RemoveDataForSHA1, because removal never shrinks the buffer.
		/// </summary>
		public ulong Size {
			get {
				lock(buffer) {
					return (ulong)buffer.Length;
				}
			}
		}

		public bool IsModified {
			get {
				return modified;
			}
		}
		
		public PackId SourcePackId {
			get {
				return sourcePackId;
			}
		}
		
		/// <summary>
		/// dataSize is written only on a hit, so on a miss the caller keeps its prior value.
		/// </summary>
		public bool ContainsObjectForSHA1(string theSHA1, ref ulong dataSize) {
			bool ret = entriesBySHA1.ContainsKey(theSHA1);
			if (ret) {
				dataSize = (ulong)entriesBySHA1[theSHA1].Length;
			}
			return ret;
		}
		
		/// <summary>
		/// Copies straight from the buffer's backing array using the recorded offset and length,
		/// which leaves theOutBuffer positioned at its end. Returns -1 if the output stream is not
		/// empty and at position 0, and -2 if the SHA1 is unknown.
		/// </summary>
		public bool GetDataForSHA1(string theSHA1, MemoryStream theOutBuffer, ref FError error) {
			if (theOutBuffer.Length > 0 || theOutBuffer.Position > 0) {
				error = new FError(GetErrorDomain(), -1, "PackBuilder output buffer length must be 0");
				return false;
			}
			if (!entriesBySHA1.ContainsKey(theSHA1)) {
				error = new FError(GetErrorDomain(), -2, "object not found for sha1 " + theSHA1);
				return false;
			}
			PackBuilderEntry entry = entriesBySHA1[theSHA1];
			lock (buffer) {
				theOutBuffer.Write(buffer.GetBuffer(), (int)entry.Offset, (int)entry.Length);
			}
			return true;
		}
		
		/// <summary>
		/// Appends length bytes of stream, starting at offset, to the buffer's end and records them
		/// under theSHA1. A SHA1 already present returns true without copying, so the first copy
		/// wins. Returns false with error set if a check or the copy fails, and the entries are
		/// then left unchanged.
		/// </summary>
		public bool AddData(MemoryStream stream, long offset, long length, string theSHA1, int theEncryptionVersion, ref FError error) {
			if (!entriesBySHA1.ContainsKey(theSHA1)) {
				lock(buffer) {
					if (theEncryptionVersion > 1) {
						// ARQO header's length must be at least 117 bytes long.
						long minObjectLength = 117;
						if (length < minObjectLength) {
							error = new FError(ObjectEncryptor.GetErrorDomain(), -1, "object to be added to pack builder is less than " + minObjectLength + " bytes");
							log.Error(error.Description);
							return false;
						}
						string expectedArqoContentType = "ARQO";
						// Reading the four-byte type tag at offset moves the caller's stream
						// position.
						stream.Position = offset;
						byte[] expectedContentBytes = System.Text.Encoding.ASCII.GetBytes(expectedArqoContentType);
						byte[] readContentBytes = new byte[expectedContentBytes.Length];
						stream.Read(readContentBytes, 0, expectedContentBytes.Length);
						// Example: an object that begins with the ASCII bytes ARQO passes. Any
						// other first four bytes fail, and the whole object is dumped as hex to
						// the debug log.
						if (!expectedContentBytes.SequenceEqual(readContentBytes)) {
							error = new FError(ObjectEncryptor.GetErrorDomain(), -1, "object to be added to pack builder: object header not equal to " + expectedArqoContentType);
							log.Error(error.Description);
							log.Debug(System.Environment.StackTrace);
							log.Debug("offset=" + offset + ", length=" + length + ",sha1=" + theSHA1);
							try {
								byte[] data = new byte[length];
								stream.Position = offset;
								stream.Read(data, 0, (int)length);
								log.Debug("data: " + Strings.HexStringWithBytes(data));
							} catch (Exception ex) {
								log.Debug("failed to read problem data: " + ex.ToString());
							}
							return false;
						}
					}

					// New objects always go after the current end, so the offsets of earlier
					// entries stay valid.
					buffer.Position = buffer.Length;
					// The entry is recorded only after the copy succeeds, and a failed copy's
					// partial tail is trimmed from the buffer.
					long entryOffset = buffer.Position;
					if (!Streams.CopyFromStreamToStream(stream, offset, length, buffer, ref error)) {
						buffer.SetLength(entryOffset);
						return false;
					}
					entriesBySHA1[theSHA1] = new PackBuilderEntry(entryOffset, length);
					modified = true;
				}
			}
			return true;
		}
		
		/// <summary>
		/// Only forgets the entry. Its bytes stay in the buffer and still count toward Size, but
		/// Commit no longer writes them, and IsModified is unchanged.
		/// </summary>
		public void RemoveDataForSHA1(string theSHA1) {
			if (entriesBySHA1.ContainsKey(theSHA1)) {
				entriesBySHA1.Remove(theSHA1);
			}
		}
		
		/// <summary>
		/// Returns the new PackId, or null with error set; any exception becomes an FError with
		/// code -1.
		/// </summary>
		public PackId Commit(ref FError error) {
			ulong entryCount = (ulong)entriesBySHA1.Count;
			try {
				using (MemoryStream indexOutputStream = new MemoryStream()) {
					using (MemoryStream packOutputStream = new MemoryStream()) {

						if (!WriteIndexAndPack(indexOutputStream, packOutputStream, ref error)) {
							return null;
						}
						// Append SHA1s to index and pack.
						byte[] indexHash = SHA1Hash.ComputeHash(indexOutputStream, 0, indexOutputStream.Length);
						// Each hash covers bytes 0 to Length as written so far, so each stored
						// stream ends with the hash of everything before it.
						indexOutputStream.Write(indexHash, 0, indexHash.Length);
						byte[] packHash = SHA1Hash.ComputeHash(packOutputStream, 0, packOutputStream.Length);
						packOutputStream.Write(packHash, 0, packHash.Length);

						// The pack is named by the hex form of its trailing hash, so identical
						// pack bytes always give the same PackId.
						string packSHA1 = Strings.HexStringWithBytes(packHash);
						log.Debug(packSetName + ": new pack: " + packSHA1 + "; entry count=" + entryCount);

						PackId retPackId = new PackId(packSetName, packSHA1);

						// The pack is stored before the index. If the index put fails, the pack is
						// already written and null is still returned.
						if (!fark.PutPackData(packOutputStream, 0, packOutputStream.Length, retPackId, storageType, savePacksToCache, ref error)) {
							return null;
						}

						if (!fark.PutIndexData(indexOutputStream, 0, indexOutputStream.Length, retPackId, ref error)) {
							return null;
						}

						// Deletion is skipped when the new id equals the source's id, because that
						// would remove the pack just stored. If either delete fails, null is
						// returned even though the new pack and index are already stored.
						if (sourcePackId != null && !sourcePackId.Equals(retPackId)) {
							log.Info("deleting replaced sourcePackId " + sourcePackId);
							if (!fark.DeletePack(sourcePackId, storageType, ref error) || !fark.DeleteIndex(sourcePackId, ref error)) {
								return null;
							}
						}

						log.Debug("wrote " + entryCount + " entries to pack " + retPackId);
						return retPackId;
					}
				}
			} catch (Exception e) {
				log.Debug("exception in Commit: " + e.Message + "; " + e.StackTrace);
				error = new FError(GetErrorDomain(), -1, e.Message);
				return null;
			}
		}
		
		/// <summary>
		/// Writes both streams together under the buffer lock. The index gets the magic number,
		/// version 2 and 256 cumulative fanout words, then for each object its pack offset, length,
		/// SHA1 bytes and a zero word. The pack gets the magic number, version 2 and the object
		/// count, then for each object two null strings, its length and its bytes.
		/// </summary>
		bool WriteIndexAndPack(Stream indexStream, Stream packStream, ref FError error) {
			lock (buffer) {
				try {
					// Sorting fixes the order of entries in both streams, so the same set of
					// objects always produces the same layout.
					List<string> objectSHA1s = new List<string>(entriesBySHA1.Keys);
					objectSHA1s.Sort();
					
					// magic+version
					if (!IntegerIO.WriteUInt32(0xff744f63, indexStream, ref error)) {
						return false;
					}
					if (!IntegerIO.WriteUInt32(2, indexStream, ref error)) {
						return false;
					}
					if (!IntegerIO.WriteUInt32(0x5041434B, packStream, ref error)) {
						return false;
					}
					if (!IntegerIO.WriteUInt32(2, packStream, ref error)) {
						return false;
					}
					
					// entry count
					if (!IntegerIO.WriteUInt64((ulong)objectSHA1s.Count, packStream, ref error)) {
						return false;
					}

					// fanout
					uint[] fanout = new uint[256];
					for (int i = 0; i < objectSHA1s.Count; i++) {
						// take first byte
						byte[] sha1Bytes = Strings.HexStringToByteArray(objectSHA1s[i], ref error);
						if (sha1Bytes == null) {
							return false;
						}
						byte firstByte = sha1Bytes[0];
						fanout[firstByte]++;
					}
					uint objectsBefore = 0;
					for (int i = 0; i < 256; i++) {
						objectsBefore += fanout[i];
						fanout[i] = objectsBefore;
					}
					for (int i = 0; i < 256; i++) {
						if (!IntegerIO.WriteUInt32(fanout[i], indexStream, ref error)) {
							return false;
						}
					}
					
					for (int i = 0; i < objectSHA1s.Count; i++) {
						string objectSHA1 = objectSHA1s[i];
						PackBuilderEntry entry = entriesBySHA1[objectSHA1];
						// Records where this object's header begins in the pack, just before the
						// strings and length written below; AddSourcePackEntries seeks to this
						// point and reads that header back.
						if (!IntegerIO.WriteUInt64((ulong)packStream.Position, indexStream, ref error)) {
							return false;
						}
						if (!IntegerIO.WriteUInt64((ulong)entry.Length, indexStream, ref error)) {
							return false;
						}
						byte[] objectSHA1Bytes = Strings.HexStringToByteArray(objectSHA1, ref error);
						if (objectSHA1Bytes == null) {
							return false;
						}
						indexStream.Write(objectSHA1Bytes, 0, objectSHA1Bytes.Length);
						if (!IntegerIO.WriteUInt32(0, indexStream, ref error)) {
							return false;
						}
						
						// These two null strings occupy the header fields that
						// AddSourcePackEntries reads back as a mime type and a data SHA1.
						if (!StringIO.Write(null, packStream, ref error)) {
							return false;
						}
						if (!StringIO.Write(null, packStream, ref error)) {
							return false;
						}
						if (!IntegerIO.WriteUInt64((ulong)entry.Length, packStream, ref error)) {
							return false;
						}
						if (!Streams.CopyFromStreamToStream(buffer, entry.Offset, entry.Length, packStream, ref error)) {
							return false;
						}
					}
					
					return true;
				} catch (Exception e) {
					log.Debug("exception in WriteIndexAndPack: " + e.Message + "; " + e.StackTrace);
					error = new FError(GetErrorDomain(), -1, e.Message);
					return false;
				}
			}
		}

		/// <summary>
		/// Fetches the source pack and its index, rebuilding the index when the store reports it
		/// missing with code -2. It then seeks to each index entry's offset, reads the header and
		/// adds the bytes that follow under the entry's SHA1. It stops at the first failure and
		/// returns false, after which Init discards whatever was added.
		/// </summary>
		bool AddSourcePackEntries(ObjectEncryptor theObjectEncryptor, ref FError error) {
			using (MemoryStream packData = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
				if (!fark.GetPackData(sourcePackId, storageType, packData, false, ref error)) {
					log.Error("failed to get source pack " + sourcePackId + ": " + error.Description);
					return false;
				}
				using (MemoryStream packIndexData = new MemoryStream(Streams.STANDARD_LOH_BUFFER_SIZE)) {
					if (!fark.GetIndexData(sourcePackId, packIndexData, ref error)) {
						if (error.Code != -2) {
							log.Error("failed to get source pack index " + sourcePackId + ": " + error.Description);
							return false;
						} else {
							// Index not found. If S3 object, try recreating the index from the pack.
							if (storageType == Bucket.StorageType.S3) {
								if (!fark.RecreateIndex(sourcePackId, storageType, theObjectEncryptor, ref error)) {
									return false;
								}
								// Rewinds the index stream before the recreated index is read into
								// it.
								packIndexData.Position = 0;
								if (!fark.GetIndexData(sourcePackId, packIndexData, ref error)) {
									return false;
								}
							} else {
								// Pack index was missing for a local pack.
								return false;
							}
						}
					}
					
					// Rewinds after the fetch so that parsing starts at the index magic number.
					packIndexData.Position = 0;
					List<PackIndexEntry> entries = PackIndex.ReadPackIndexEntries(sourcePackId, packIndexData, ref error);
					if (entries == null) {
						log.Error("failed to read pack index entries from stream for " + sourcePackId + ": " + error.Description);
						return false;
					}
					
					long entryCount = entries.Count;
					bool success = true;
					for (int i = 0; i < entryCount; i++) {
						PackIndexEntry entry = entries[i];
						
						uint offset = (uint)entry.Offset;
						// An offset beyond the end of the pack data cannot hold an object, so
						// loading stops with code -1.
						if (offset > packData.Length) {
							error = new FError(GetErrorDomain(), -1, "entry offset is greater than pack length");
							log.Debug(error.Description);
							success = false;
							break;
						}
						
						packData.Position = offset;
						
						string mimeType = null;
						if (!StringIO.Read(ref mimeType, packData, ref error)) {
							success = false;
							break;
						}
						string dataSHA1 = null;
						if (!StringIO.Read(ref dataSHA1, packData, ref error)) {
							success = false;
							break;
						}
						// The copy size comes from this length in the pack header, not from the
						// index entry.
						ulong compressedDataLength = 0;
						if (!IntegerIO.ReadUInt64(ref compressedDataLength, packData, ref error)) {
							success = false;
							break;
						}
						
						// packData.Position now sits just past the header, which is where the
						// object's bytes begin.
						if (!AddData(packData, packData.Position, (long)compressedDataLength, entry.ObjectSHA1, theObjectEncryptor.EncryptionVersion, ref error)) {
							log.Error("failed to add data from source pack object " + entry.ObjectSHA1 + ": " + error.Description);
							success = false;
							break;
						}
					}
					
					if (success) {
						log.Debug("loaded " + entryCount + " entries from source pack " + sourcePackId);
					} else {
						log.Error("failed to load entries from source pack " + sourcePackId + ": " + error.Description);
					}
					return success;
				}
			}
		}
		
		/// <summary>
		/// Releases the buffer. After this, members that lock or read it throw, because a lock on a
		/// null reference throws; a second call does nothing.
		/// </summary>
		public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);      
        }

        protected virtual void Dispose(bool disposing)
        {
            if( disposing )
            {
            	if( buffer != null ) {
            		buffer.Dispose();
            		buffer = null;
            	}
            }
		}		
	}

}
