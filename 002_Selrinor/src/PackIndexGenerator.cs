/*
 * Reads a whole pack stream, records each object's SHA1, offset and length, and writes a fresh
 * index from them. An object's SHA1 comes from its entry header or, when that is absent, from
 * GetObjectSHA1. GetObjectSHA1 hashes the stored bytes, or first decrypts and uncompresses ARQO
 * objects through the ObjectEncryptor. Entries are sorted by SHA1 before the fanout table and the
 * records are written, and a SHA1 of all index bytes closes the stream.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace Selrinor
{
	/// <summary>
	/// Rebuilds a pack's index from the pack itself, in the format PackBuilder writes. An entry
	/// whose header names no object SHA1 gets the SHA1 its blob key would have: of the stored
	/// bytes for version 1 objects, or the encryptor's hash of the decrypted, uncompressed data for
	/// version 2 ("ARQO") objects.
	/// </summary>
	public class PackIndexGenerator
	{
		private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		private PackId packId;
		private ObjectEncryptor objectEncryptor;

		public PackIndexGenerator(PackId thePackId, ObjectEncryptor theObjectEncryptor)
		{
			packId = thePackId;
			objectEncryptor = theObjectEncryptor;
		}

		public string GetErrorDomain()
		{
			return "PackIndexGeneratorErrorDomain";
		}

		public bool CreateIndexFromPack(Stream thePackStream, MemoryStream theIndexStream, ref FError error)
		{
			uint magic = 0;
			uint version = 0;
			ulong count = 0;
			if (!IntegerIO.ReadUInt32(ref magic, thePackStream, ref error) || !IntegerIO.ReadUInt32(ref version, thePackStream, ref error)) {
				return false;
			}
			if (magic != 0x5041434B || version != 2) {
				error = new FError(GetErrorDomain(), -1, "invalid pack header in " + packId);
				return false;
			}
			if (!IntegerIO.ReadUInt64(ref count, thePackStream, ref error)) {
				return false;
			}
			// Ordinal order of the SHA1 keys fixes the record order. A SHA1 seen twice keeps the
			// later entry's offset and length.
			SortedDictionary<string, ulong[]> entries = new SortedDictionary<string, ulong[]>(StringComparer.Ordinal);
			for (ulong i = 0; i < count; i++) {
				// The offset is the start of the entry's header (its mime type), not of its data.
				ulong offset = (ulong)thePackStream.Position;
				string mimeType = null;
				string objectSHA1 = null;
				ulong length = 0;
				if (!StringIO.Read(ref mimeType, thePackStream, ref error) || !StringIO.Read(ref objectSHA1, thePackStream, ref error)
				    || !IntegerIO.ReadUInt64(ref length, thePackStream, ref error)) {
					return false;
				}
				using (MemoryStream data = new MemoryStream()) {
					// The data is always copied out, so the pack stream moves on to the next entry
					// even when the SHA1 is already known.
					if (!Streams.CopyFromStreamToStream(thePackStream, (long)length, data, ref error)) {
						return false;
					}
					if (objectSHA1 == null) {
						objectSHA1 = GetObjectSHA1(data, ref error);
						if (objectSHA1 == null) {
							return false;
						}
					}
				}
				entries[objectSHA1] = new ulong[] { offset, length };
			}

			uint[] fanout = new uint[256];
			foreach (string sha1 in entries.Keys) {
				// Counts entries per first SHA1 byte, parsed from the first two hex digits.
				fanout[Convert.ToByte(sha1.Substring(0, 2), 16)]++;
			}
			IntegerIO.WriteUInt32(0xff744f63, theIndexStream);
			IntegerIO.WriteUInt32(2, theIndexStream);
			uint total = 0;
			// Written cumulatively: with SHA1s starting 00, 00 and 03, slots 0-2 hold 2 and slots
			// 3-255 hold 3.
			for (int i = 0; i < 256; i++) {
				total += fanout[i];
				IntegerIO.WriteUInt32(total, theIndexStream);
			}
			// Each record is an 8-byte offset, an 8-byte length, the SHA1 bytes decoded from the
			// hex key, then 4 zero bytes.
			foreach (KeyValuePair<string, ulong[]> entry in entries) {
				IntegerIO.WriteUInt64(entry.Value[0], theIndexStream);
				IntegerIO.WriteUInt64(entry.Value[1], theIndexStream);
				byte[] sha1Bytes = Strings.HexStringToByteArray(entry.Key, ref error);
				if (sha1Bytes == null) {
					return false;
				}
				theIndexStream.Write(sha1Bytes, 0, sha1Bytes.Length);
				IntegerIO.WriteUInt32(0, theIndexStream);
			}
			// Hashes everything written to the index stream so far and appends the hash.
			byte[] indexHash = SHA1Hash.ComputeHash(theIndexStream, 0, theIndexStream.Length);
			theIndexStream.Write(indexHash, 0, indexHash.Length);
			log.Debug("recreated index of " + entries.Count + " entries for " + packId);
			return true;
		}

		private string GetObjectSHA1(MemoryStream theData, ref FError error)
		{
			byte[] header = new byte[4];
			theData.Position = 0;
			// An object shorter than 4 bytes leaves zeros in header and is hashed as stored.
			theData.Read(header, 0, 4);
			if (System.Text.Encoding.ASCII.GetString(header) != "ARQO") {
				return Strings.HexStringWithBytes(SHA1Hash.ComputeHash(theData, 0, theData.Length));
			}
			using (MemoryStream compressed = new MemoryStream())
			using (MemoryStream uncompressed = new MemoryStream()) {
				// Decryption also checks the object's HMAC, so a damaged object stops the whole
				// rebuild.
				if (!objectEncryptor.DecryptObjectIntoBuffer(theData, 0, theData.Length, compressed, ref error)) {
					return null;
				}
				compressed.Position = 0;
				// The uncompressed bytes are what GetSHA1HashForV2Data salts and hashes.
				if (!MemoryStreams.UncompressAllBytesIntoBuffer(compressed, Repo.DefaultBlobKeyCompressionType, uncompressed, ref error)) {
					return null;
				}
				return Strings.HexStringWithBytes(objectEncryptor.GetSHA1HashForV2Data(uncompressed, 0, uncompressed.Length));
			}
		}
	}
}
