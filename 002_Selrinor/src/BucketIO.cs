/*
 * Reads and writes a bucket as a binary stream, field by field, through the shared TargetIO,
 * StringIO, IntegerIO, DateIO and BooleanIO helpers. The layout is: the target, five strings, the
 * storage type as an unsigned 32-bit integer, the vault name, and two optional dates. Then come a
 * counted list of ignored paths, a counted list of exclude kind and text pairs, and two flags.
 * Read must consume exactly the order Write produces, so any change to one needs the same change
 * to the other.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Selrinor
{
	public class BucketIO
	{
		/// <summary>
		/// Returns null as soon as any field fails to read, with error as the helper left it; the
		/// fields read so far are discarded.
		/// </summary>
		public static Bucket Read(Stream stream, ref FError error) {
			Target target = TargetIO.Read(stream, ref error);
			if (target == null) {
				return null;
			}
						
			string bucketUUID = null;
			string bucketName = null;
			string computerUUID = null;
			string localPath = null;
			string localMountPoint = null;
			uint intStorageType = 0;
			string vaultName = null;
			DateTime? vaultCreatedDate = null;
			DateTime? plistDeleteDate = null;
			
			uint count = 0;
			List<string> ignoredRelativePaths = new List<string>();
			
			uint countExcludes = 0;
			List<BucketExclude> bucketExcludes = new List<BucketExclude>();
			
			if (!StringIO.Read(ref bucketUUID, stream, ref error)
				|| !StringIO.Read(ref bucketName, stream, ref error)
				|| !StringIO.Read(ref computerUUID, stream, ref error)
				|| !StringIO.Read(ref localPath, stream, ref error)
				|| !StringIO.Read(ref localMountPoint, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref intStorageType, stream, ref error)
				|| !StringIO.Read(ref vaultName, stream, ref error)
				|| !DateIO.Read(ref vaultCreatedDate, stream, ref error)
				|| !DateIO.Read(ref plistDeleteDate, stream, ref error)
				|| !IntegerIO.ReadUInt32(ref count, stream, ref error)) {
					return null;
			}
			// The count comes from the stream; the loop ends with null at the first string that
			// fails to read.
			for (uint i = 0; i < count; i++) {
				string ignoredRelativePath = null;
				if (!StringIO.Read(ref ignoredRelativePath, stream, ref error)) {
					return null;
				}
				ignoredRelativePaths.Add(ignoredRelativePath);
			}
			
			if (!IntegerIO.ReadUInt32(ref countExcludes, stream, ref error)) {
				return null;
			}
			for (uint i = 0; i < countExcludes; i++) {
				uint intType = 0;
				string text = null;
				if (!IntegerIO.ReadUInt32(ref intType, stream, ref error)
					|| !StringIO.Read(ref text, stream, ref error)) {
					return null;
				}
				// Excludes are rebuilt with the value constructor, so their text comes back
				// exactly as written, without the lowercasing of the dictionary form.
				BucketExclude bucketExclude = new BucketExclude((BucketExclude.Type)intType, text);
				bucketExcludes.Add(bucketExclude);
			}
			
			bool skipDuringBackup = false;
			if (!BooleanIO.Read(ref skipDuringBackup, stream, ref error)) {
				return null;
			}
			bool skipIfNotMounted = false;
			if (!BooleanIO.Read(ref skipIfNotMounted, stream, ref error)) {
				return null;
			}
			
			BucketExcludeSet bucketExcludeSet = new BucketExcludeSet();
			bucketExcludeSet.BucketExcludes = bucketExcludes;

			// The IO constructor deduplicates and re-sorts the ignored paths. The storage type is
			// cast without a range check.
			return new Bucket(target, bucketUUID, bucketName, computerUUID, localPath, localMountPoint, (Bucket.StorageType)intStorageType, vaultName, vaultCreatedDate, plistDeleteDate, ignoredRelativePaths, bucketExcludeSet, skipDuringBackup, skipIfNotMounted);
		}

		/// <summary>
		/// Takes a MemoryStream while Read accepts any Stream. The ignored paths are written in the
		/// bucket's in-memory longest-first order.
		/// </summary>
		public static void Write(Bucket bucket, MemoryStream stream) {
			TargetIO.Write(bucket.Target, stream);
			StringIO.Write(bucket.BucketUUID, stream);
			StringIO.Write(bucket.BucketName, stream);
			StringIO.Write(bucket.ComputerUUID, stream);
			StringIO.Write(bucket.LocalPath, stream);
			StringIO.Write(bucket.LocalMountPoint, stream);
			IntegerIO.WriteUInt32((uint)bucket.BucketStorageType, stream);
			StringIO.Write(bucket.VaultName, stream);
			DateIO.Write(bucket.VaultCreatedDate, stream);
			DateIO.Write(bucket.PlistDeletedDate, stream);
			List<string> ignoredRelativePaths = bucket.IgnoredRelativePaths;
			IntegerIO.WriteUInt32((uint)ignoredRelativePaths.Count, stream);
			for (int c = 0; c < ignoredRelativePaths.Count; c++) {
				StringIO.Write(ignoredRelativePaths[c], stream);
			}
			
			List<BucketExclude> bucketExcludes = bucket.BucketExcludeSet.BucketExcludes;
			IntegerIO.WriteUInt32((uint)bucketExcludes.Count, stream);
			for (int i = 0; i < bucketExcludes.Count; i++) {
				IntegerIO.WriteUInt32((uint)bucketExcludes[i].ExcludeType, stream);
				StringIO.Write(bucketExcludes[i].Text, stream);
			}
			
			BooleanIO.Write(bucket.SkipDuringBackup, stream);
			BooleanIO.Write(bucket.SkipIfNotMounted, stream);
		}

	}
}
