/*
 * Describes where one stored blob lives: its identifier, the relative path of the object holding
 * it, a byte offset and length inside that object, pack and large-pack flags, a stretch-key flag
 * and a compression type. Properties have private setters, so a BlobLoc keeps its values once
 * built. It can be built from values, from a JSON object, or from a binary stream through New, and
 * is written back with ToJSON or WriteToStream. WriteToStream always writes isLargePack, which
 * matches the layout New reads for tree version 2 and above.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using log4net;
using System.Reflection;
using CompressionType = Selrinor.BlobKey.BlobKeyCompressionType;

namespace Selrinor
{
	public class BlobLoc
	{
		static private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		public string BlobIdentifier { get; private set; }

		public bool IsPacked { get; private set; }

        public bool IsLargePack { get; private set; }

		public string RelativePath { get; private set; }

		public UInt64 Offset { get; private set; }

		public UInt64 Length { get; private set; }

		public bool StretchEncryptionKey { get; private set; }

        public CompressionType CompressionType { get; private set; }

        public BlobLoc(string theBlobIdentifier, bool theIsPacked, bool theIsLargePack, string theRelativePath, UInt64 theOffset,
			UInt64 theLength, bool theStretchEncryptionKey, CompressionType theCompressionType)
		{
			this.BlobIdentifier = theBlobIdentifier;
			this.IsPacked = theIsPacked;
            this.IsLargePack = theIsLargePack;
			this.RelativePath = theRelativePath;
			this.Offset = theOffset;
			this.Length = theLength;
			this.StretchEncryptionKey = theStretchEncryptionKey;
            this.CompressionType = theCompressionType;
		}

		/// <summary>
		/// Reads the keys ToJSON writes; compressionType is read as an int and cast to the enum.
		/// Only isLargePack goes through BoolValue, and the other keys are read straight from the
		/// indexer.
		/// </summary>
		public BlobLoc(JObject theJSON)
		{
			this.BlobIdentifier = theJSON ["blobIdentifier"].Value<string> ();
			this.IsPacked = theJSON ["isPacked"].Value<bool> ();
            this.IsLargePack = theJSON.BoolValue("isLargePack");
            this.RelativePath = theJSON["relativePath"].Value<string> ();
			this.Offset = theJSON ["offset"].Value<UInt64> ();
			this.Length = theJSON ["length"].Value<UInt64> ();
			this.StretchEncryptionKey = theJSON ["stretchEncryptionKey"].Value<bool> ();
            this.CompressionType = (CompressionType)theJSON["compressionType"].Value<int>();
		}

        /// <summary>
        /// Reads fields in the same order WriteToStream writes them. The first failed read returns
        /// null, leaving error as the reader set it. When theTreeVersion is below 2, the stream has
        /// no isLargePack field and the value stays false, so version 1 reads the packed flag and
        /// then the path directly.
        /// </summary>
        public static BlobLoc New(Stream stream, UInt32 theTreeVersion, ref FError error)
        {
            string blobIdentifier = null;
            if(!StringIO.Read(ref blobIdentifier, stream, ref error)) {
                return null;
            }
            bool isPacked = false;
            if (!BooleanIO.Read(ref isPacked, stream, ref error)) {
                return null;
            }
            bool isLargePack = false;
            if(theTreeVersion >= 2) {
                if (!BooleanIO.Read(ref isLargePack, stream, ref error)) {
                    return null;
                }
            }
            string relativePath = null;
            if (!StringIO.Read(ref relativePath, stream, ref error)) {
                return null;
            }
            ulong offset = 0;
            if(!IntegerIO.ReadUInt64(ref offset, stream, ref error)) {
                return null;
            }
            ulong length = 0;
            if(!IntegerIO.ReadUInt64 (ref length, stream, ref error)) {
                return null;
            }
            bool stretchEncryptionKey = false;
            if(!BooleanIO.Read(ref stretchEncryptionKey, stream, ref error)) {
                return null;
            }
            // Read as a UInt32 and cast, matching the uint written by WriteToStream.
            uint cType = 0;
            if(!IntegerIO.ReadUInt32(ref cType, stream, ref error)) {
                return null;
            }
            return new BlobLoc(blobIdentifier, isPacked, isLargePack, relativePath, offset, length, stretchEncryptionKey, (CompressionType)cType);
        }

		public Dictionary<string, object> ToJSON()
		{
			Dictionary<string,object> ret = new Dictionary<string, object>();
			ret.Add ("blobIdentifier", this.BlobIdentifier);
			ret.Add ("isPacked", this.IsPacked);
            ret.Add("isLargePack", this.IsLargePack);
			ret.Add ("relativePath", this.RelativePath);
			ret.Add ("offset", this.Offset);
			ret.Add ("length", this.Length);
			ret.Add ("stretchEncryptionKey", this.StretchEncryptionKey);
            ret.Add ("compressionType", (int)this.CompressionType);
			return ret;
		}

		/// <summary>
		/// Any exception is logged at debug level and reported as an FError with code -1. Fields
		/// written before the exception remain in the stream.
		/// </summary>
		public bool WriteToStream (MemoryStream stream, ref FError error)
		{
			try {
				StringIO.Write (this.BlobIdentifier, stream);
				BooleanIO.Write (this.IsPacked, stream);
                BooleanIO.Write(this.IsLargePack, stream);
				StringIO.Write (this.RelativePath, stream);
				IntegerIO.WriteUInt64 (this.Offset, stream);
				IntegerIO.WriteUInt64 (this.Length, stream);
				BooleanIO.Write (this.StretchEncryptionKey, stream);
                IntegerIO.WriteUInt32((uint)this.CompressionType, stream);
			} catch (Exception e) {
				log.Debug (e.ToString ());
				error = new FError (GetErrorDomain (), -1, e.Message);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Compares all eight fields, so the same blob stored at two different paths or offsets
		/// gives unequal locations.
		/// </summary>
		public override bool Equals (object obj)
		{
			if(obj == null || !(obj is BlobLoc)){
				return false;
			}
			BlobLoc other = obj as BlobLoc;
			if (!this.BlobIdentifier.Equals (other.BlobIdentifier)) {
				return false;
			}
			if (this.IsPacked != other.IsPacked) {
				return false;
			}
            if(this.IsLargePack != other.IsLargePack) {
                return false;
            }
			if (!this.RelativePath.Equals (other.RelativePath)) {
				return false;
			}
			if (this.Offset != other.Offset) {
				return false;
			}
			if (this.Length != other.Length) {
				return false;
			}
			if (this.StretchEncryptionKey != other.StretchEncryptionKey) {
				return false;
			}
			if(!this.CompressionType.Equals(other.CompressionType)) {
				return false;
			}
			return true;
		}

		/// <summary>
		/// Uses only BlobIdentifier, which objects equal under Equals always share, so the hash
		/// agrees with Equals.
		/// </summary>
		public override int GetHashCode ()
		{
			return this.BlobIdentifier.GetHashCode();
		}

		/// <summary>
		/// For offset 100, length 50 and only IsPacked set, the result is "&lt;id
		/// path:100-150,packed&gt;". The end value is Offset+Length, and when both flags are set,
		/// ",largepacked" is shown instead of ",packed".
		/// </summary>
		public override string ToString()
        {
            string packedString = "";
            if(IsLargePack) {
                packedString = ",largepacked";
            } else if(IsPacked) {
                packedString = ",packed";
            }
			return "<" + this.BlobIdentifier + " " + this.RelativePath + ":" + this.Offset.ToString () + "-" + (this.Offset + this.Length).ToString()
                + packedString + ">";
		}

		string GetErrorDomain ()
		{
			return "BlobLocErrorDomain";
		}
	}
}
