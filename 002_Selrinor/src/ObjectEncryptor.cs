/*
 * Sets up one computer's encryption keys at a target and uses them to encrypt, decrypt and hash
 * backup objects. Init gets the password and the computer's dat file over a TargetConnection. If
 * there is no dat file, a target salt means version 1. Otherwise a new dat file is created and
 * uploaded, and its decrypted keys fill encryptionKey, hmacKey and blobIdentifierSalt. Every
 * version 2 method relies on those three fields. Decryption picks the version per object from its
 * header and falls back to the version 1 key.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor {
    /// <summary>
    /// Encrypts the objects of one computer's backups on a target with the encryption password.
    ///
    /// Version 2 keeps random master keys in "&lt;computerUUID&gt;/encryptionv3.dat", locked with
    /// keys derived from the password:
    ///   "ENCRYPTIONV2" | salt (8) | HMAC-SHA256 (32) | IV (16) | AES-256-CBC(encryption key (32) |
    ///   HMAC key (32) | blob identifier salt (32))
    /// and each object is
    ///   "ARQO" | HMAC-SHA256 (32) | master IV (16) | AES-256-CBC(master key, master IV, data IV (16) |
    ///   session key (32)) (64) | AES-256-CBC(session key, data IV, data)
    /// with the HMAC taken over everything after it. Version 1 (a target with only a "salt" file)
    /// encrypts with CryptoKey(password, salt).
    /// </summary>
    public class ObjectEncryptor : ObjectEncryptorImpl {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Passed to GetEncryptionData and SetEncryptionData as the dat file version to fetch and
        /// store.
        /// </summary>
        private const int DAT_FILE_VERSION = 3;
        private const int KEY_DERIVATION_ROUNDS = 200000;
        private static readonly byte[] DAT_HEADER = Encoding.ASCII.GetBytes("ENCRYPTIONV2");
        private static readonly byte[] OBJECT_HEADER = Encoding.ASCII.GetBytes("ARQO");
        /// <summary>
        /// Fixed prefix before the data ciphertext: 4 header + 32 HMAC + 16 master IV + 64 wrapped
        /// data IV and session key. The 48 plaintext bytes pad to 64 under PKCS7, so the data
        /// starts at offset 116.
        /// </summary>
        private const int OBJECT_HEADER_LENGTH = 116;

        private Target target;
        private string computerUUID;
        /// <summary>
        /// 1 when only the target's salt exists; 2 once a dat file was read.
        /// </summary>
        private int encryptionVersion;
        /// <summary>
        /// Can be set in either version; in version 2 only when the caller passes a salt, so that
        /// older objects stay readable.
        /// </summary>
        private CryptoKey v1Key;
        /// <summary>
        /// The dat file bytes as read or created, kept so EnsureDatFileExistsAtTarget can upload
        /// them again.
        /// </summary>
        private byte[] datFileData;
        /// <summary>
        /// This and the next two fields are filled only by ReadDatFileData, so they stay null in
        /// version 1.
        /// </summary>
        private byte[] encryptionKey;
        private byte[] hmacKey;
        private byte[] blobIdentifierSalt;

        public static string GetErrorDomain() {
            return "ObjectEncryptorErrorDomain";
        }

        /// <summary>
        /// Same as the overload below, with no salt override and the stored password.
        /// </summary>
        public static ObjectEncryptor NewObjectEncryptor(Target theTarget, string theComputerUUID, TargetConnectionDelegate theTCD, ref FError error) {
            return NewObjectEncryptor(theTarget, theComputerUUID, null, theTCD, ref error);
        }

        /// <summary>
        /// theSalt, when given, takes the place of the target's salt for version 1 data. Reads the
        /// encryption dat file of the computer, or makes and saves one if the computer has no
        /// backups on the target yet. thePassword, when given, takes the place of the keychain's.
        /// A wrong password gives ERROR_INVALID_PASSWORD.
        /// </summary>
        public static ObjectEncryptor NewObjectEncryptor(Target theTarget, string theComputerUUID, byte[] theSalt, TargetConnectionDelegate theTCD, ref FError error, string thePassword = null) {
            return new ObjectEncryptor().Init(theTarget, theComputerUUID, theSalt, theTCD, ref error, thePassword);
        }

        private ObjectEncryptor() {
        }

        private ObjectEncryptor Init(Target theTarget, string theComputerUUID, byte[] theSalt, TargetConnectionDelegate theTCD, ref FError error, string thePassword) {
            this.target = theTarget;
            this.computerUUID = theComputerUUID;
            // A null password ends construction, so NewObjectEncryptor returns null with whatever
            // error the lookup left.
            string password = thePassword ?? theTarget.GetEncryptionPasswordForComputerUUID(theComputerUUID, ref error);
            if (password == null) {
                return null;
            }
            TargetConnection conn = TargetConnection.NewTargetConnection(theTarget, ref error);
            if (conn == null) {
                return null;
            }
            FError datError = null;
            byte[] datData = conn.GetEncryptionData(theComputerUUID, DAT_FILE_VERSION, theTCD, ref datError);
            // ERROR_NOT_FOUND only means the computer has no dat file yet; any other failure is
            // passed on.
            if (datData == null && datError.Code != FError.ERROR_NOT_FOUND) {
                error = datError;
                return null;
            }
            byte[] salt = theSalt;
            if (datData == null) {
                FError saltError = null;
                // Without a dat file, a salt file marks a target holding only version 1 data; if
                // the salt is missing too, the computer is new there.
                byte[] targetSalt = conn.GetSaltDataForComputerUUID(theComputerUUID, theTCD, ref saltError);
                if (targetSalt == null && saltError.Code != FError.ERROR_NOT_FOUND) {
                    error = saltError;
                    return null;
                }
                if (targetSalt != null) {
                    // An older target: only version 1 objects.
                    this.encryptionVersion = 1;
                    // A caller's salt wins over the target's.
                    this.v1Key = new CryptoKey(password, salt ?? targetSalt);
                    return this;
                }
                log.Info("creating encryption keys for computer " + theComputerUUID + " at " + theTarget);
                // The new file is uploaded before its keys are read below, so construction fails
                // rather than keep keys the target lacks.
                datData = NewDatFileData(password);
                if (!conn.SetEncryptionData(datData, theComputerUUID, DAT_FILE_VERSION, theTCD, ref error)) {
                    return null;
                }
            }
            // Created and downloaded dat data take the same path, so a fresh file is also checked
            // against the password.
            if (!ReadDatFileData(datData, password, ref error)) {
                return null;
            }
            this.datFileData = datData;
            this.encryptionVersion = 2;
            // salt here can only be the caller's, since the target's salt is used only on the
            // version 1 return above.
            if (salt != null) {
                this.v1Key = new CryptoKey(password, salt);
            }
            return this;
        }

        public int EncryptionVersion {
            get { return encryptionVersion; }
        }

        /// <summary>
        /// Puts the cached dat file back if the target no longer has it; version 1 has nothing to
        /// write. An existing file is left as it is, even if it differs from datFileData.
        /// </summary>
        public bool EnsureDatFileExistsAtTarget(TargetConnectionDelegate theTCD, ref FError error) {
            if (encryptionVersion == 1) {
                return true;
            }
            TargetConnection conn = TargetConnection.NewTargetConnection(target, ref error);
            if (conn == null) {
                return false;
            }
            FError datError = null;
            if (conn.GetEncryptionData(computerUUID, DAT_FILE_VERSION, theTCD, ref datError) != null) {
                return true;
            }
            if (datError.Code != FError.ERROR_NOT_FOUND) {
                error = datError;
                return false;
            }
            return conn.SetEncryptionData(datFileData, computerUUID, DAT_FILE_VERSION, theTCD, ref error);
        }

        public bool EncryptV1DataIntoBuffer(MemoryStream stream, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
            if (v1Key == null) {
                error = new FError(GetErrorDomain(), -1, "no version 1 encryption key");
                return false;
            }
            return v1Key.EncryptIntoBuffer(stream, offset, length, theOutBuffer, ref error);
        }

        /// <summary>
        /// Null IVs and keys are drawn at random. Passing the values from
        /// GetMasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader reuses an existing object's
        /// keys, so the same plaintext gives the same bytes.
        /// </summary>
        public bool WriteV2EncryptedObjectFromDataIntoBuffer(MemoryStream stream, long offset, long length, byte[] theMasterIV, byte[] theDataIVAndSymmetricKey, MemoryStream theOutBuffer, ref FError error) {
            if (encryptionVersion != 2) {
                error = new FError(GetErrorDomain(), -1, "no version 2 encryption keys");
                return false;
            }
            byte[] masterIV = theMasterIV ?? RandomBytes(16);
            // The first 16 bytes are the data IV and the next 32 the session key.
            byte[] dataIVAndKey = theDataIVAndSymmetricKey ?? RandomBytes(48);
            try {
                byte[] plaintext = ReadRange(stream, offset, length);
                // 48 bytes in, 64 out, matching OBJECT_HEADER_LENGTH.
                byte[] encryptedDataIVAndKey = Aes(true, encryptionKey, masterIV, dataIVAndKey);
                byte[] ciphertext = Aes(true, dataIVAndKey.Skip(16).ToArray(), dataIVAndKey.Take(16).ToArray(), plaintext);
                // The HMAC covers the master IV, the wrapped keys and the ciphertext: exactly the
                // bytes from offset 36 that GetMasterIVDataIVAndSymmetricKey checks.
                byte[] signed = masterIV.Concat(encryptedDataIVAndKey).Concat(ciphertext).ToArray();
                byte[] hmac = new HMACSHA256(hmacKey).ComputeHash(signed);
                theOutBuffer.Write(OBJECT_HEADER, 0, OBJECT_HEADER.Length);
                theOutBuffer.Write(hmac, 0, hmac.Length);
                theOutBuffer.Write(signed, 0, signed.Length);
            } catch (Exception e) {
                log.Debug("exception in WriteV2EncryptedObjectFromDataIntoBuffer: " + e);
                error = new FError(GetErrorDomain(), -1, "failed to encrypt: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// The blob identifier is the SHA1 of blobIdentifierSalt followed by the data range, so
        /// equal data gets different identifiers under different dat files. It needs the version 2
        /// keys.
        /// </summary>
        public byte[] GetSHA1HashForV2Data(MemoryStream stream, long offset, long length) {
            using (SHA1 sha1 = SHA1.Create()) {
                sha1.TransformBlock(blobIdentifierSalt, 0, blobIdentifierSalt.Length, null, 0);
                byte[] data = ReadRange(stream, offset, length);
                sha1.TransformFinalBlock(data, 0, data.Length);
                return sha1.Hash;
            }
        }

        /// <summary>
        /// Picks the version per object, not per encryptor. Anything without the ARQO header and
        /// more than 116 bytes goes to the version 1 key.
        /// </summary>
        public bool DecryptObjectIntoBuffer(MemoryStream theInBuffer, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
            byte[] obj = ReadRange(theInBuffer, offset, length);
            if (!IsV2Object(obj)) {
                if (v1Key == null) {
                    error = new FError(GetErrorDomain(), -1, "object is not a version 2 object and there is no version 1 key");
                    return false;
                }
                return v1Key.DecryptIntoBuffer(theInBuffer, offset, length, theOutBuffer, ref error);
            }
            byte[] masterIV = null;
            byte[] dataIVAndKey = null;
            // The HMAC is verified before any decryption.
            if (!GetMasterIVDataIVAndSymmetricKey(obj, true, ref masterIV, ref dataIVAndKey, ref error)) {
                return false;
            }
            try {
                // The data ciphertext is everything after the 116-byte prefix.
                byte[] plaintext = Aes(false, dataIVAndKey.Skip(16).ToArray(), dataIVAndKey.Take(16).ToArray(), obj.Skip(OBJECT_HEADER_LENGTH).ToArray());
                theOutBuffer.Write(plaintext, 0, plaintext.Length);
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), FError.ERROR_CORRUPT_BLOB, "failed to decrypt object: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same result, with theBlobKey put before the error description so that failures name the
        /// object.
        /// </summary>
        public bool DecryptObjectIntoBuffer(MemoryStream theInBuffer, long offset, long length, BlobKey theBlobKey, MemoryStream theOutBuffer, ref FError error) {
            if (!DecryptObjectIntoBuffer(theInBuffer, offset, length, theOutBuffer, ref error)) {
                error = new FError(error.Domain, error.Code, theBlobKey + ": " + error.Description);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads the whole stream from position 0 and skips the HMAC check, since a header alone
        /// lacks the data the HMAC covers.
        /// </summary>
        public bool GetMasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(MemoryStream theEncryptedObjectHeader, ref byte[] outMasterIV, ref byte[] outDataIVAndSymmetricKey, ref FError error) {
            return GetMasterIVDataIVAndSymmetricKey(ReadRange(theEncryptedObjectHeader, 0, theEncryptedObjectHeader.Length), false, ref outMasterIV, ref outDataIVAndSymmetricKey, ref error);
        }

        private static bool IsV2Object(byte[] theObject) {
            // Must be strictly longer than the prefix. A real version 2 object carries at least
            // one 16-byte padded data block, so 132 bytes is the shortest.
            return theObject.Length > OBJECT_HEADER_LENGTH && theObject.Take(OBJECT_HEADER.Length).SequenceEqual(OBJECT_HEADER);
        }

        /// <summary>
        /// Reads exactly length bytes from offset, looping over partial reads. It moves the
        /// stream's position and throws EndOfStreamException if the stream ends first.
        /// </summary>
        private static byte[] ReadRange(MemoryStream stream, long offset, long length) {
            byte[] ret = new byte[length];
            stream.Position = offset;
            int n = 0;
            while (n < length) {
                int r = stream.Read(ret, n, (int)length - n);
                if (r <= 0) {
                    throw new EndOfStreamException("short read at " + (offset + n));
                }
                n += r;
            }
            return ret;
        }

        /// <summary>
        /// With theVerify the HMAC over the whole object is checked first.
        /// </summary>
        private bool GetMasterIVDataIVAndSymmetricKey(byte[] buf, bool theVerify, ref byte[] outMasterIV, ref byte[] outDataIVAndKey, ref FError error) {
            if (encryptionVersion != 2) {
                error = new FError(GetErrorDomain(), -1, "no version 2 encryption keys");
                return false;
            }
            // Exactly 116 bytes passes here, so a bare header is accepted, unlike in IsV2Object.
            if (buf.Length < OBJECT_HEADER_LENGTH || !buf.Take(OBJECT_HEADER.Length).SequenceEqual(OBJECT_HEADER)) {
                error = new FError(GetErrorDomain(), FError.ERROR_CORRUPT_BLOB, "invalid encrypted object header");
                return false;
            }
            if (theVerify) {
                // Offset 36 skips the 4-byte header and the stored HMAC at bytes 4-35.
                byte[] hmac = new HMACSHA256(hmacKey).ComputeHash(buf, 36, buf.Length - 36);
                if (!hmac.SequenceEqual(buf.Skip(4).Take(32))) {
                    error = new FError(GetErrorDomain(), FError.ERROR_CORRUPT_BLOB, "object HMAC does not match");
                    return false;
                }
            }
            try {
                outMasterIV = buf.Skip(36).Take(16).ToArray();
                // Bytes 36-51 are the master IV and bytes 52-115 the wrapped data IV and session
                // key.
                outDataIVAndKey = Aes(false, encryptionKey, outMasterIV, buf.Skip(52).Take(64).ToArray());
            } catch (Exception e) {
                error = new FError(GetErrorDomain(), FError.ERROR_CORRUPT_BLOB, "failed to decrypt object key: " + e.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Draws 96 random bytes for the encryption key, HMAC key and blob identifier salt, and
        /// locks them with two keys derived from the password and a fresh 8-byte salt. The result
        /// is 12 header + 8 salt + 32 HMAC + 16 IV + 112 ciphertext (96 bytes plus a full PKCS7
        /// block) = 180 bytes.
        /// </summary>
        private static byte[] NewDatFileData(string thePassword) {
            byte[] salt = RandomBytes(8);
            byte[] iv = RandomBytes(16);
            byte[] encryptedKeys = Aes(true, DerivedKeyPair.GetDerivedEncryptionKey(thePassword, salt, KEY_DERIVATION_ROUNDS), iv, RandomBytes(96));
            byte[] hmac = new HMACSHA256(DerivedKeyPair.GetDerivedHMACKey(thePassword, salt, KEY_DERIVATION_ROUNDS)).ComputeHash(iv.Concat(encryptedKeys).ToArray());
            return DAT_HEADER.Concat(salt).Concat(hmac).Concat(iv).Concat(encryptedKeys).ToArray();
        }

        private bool ReadDatFileData(byte[] theData, string thePassword, ref FError error) {
            int h = DAT_HEADER.Length;
            // The minimum is 12 + 8 + 32 + 16 + 16 = 84 bytes: header, salt, HMAC, IV and one
            // cipher block.
            if (theData.Length < h + 8 + 32 + 16 + 16 || !theData.Take(h).SequenceEqual(DAT_HEADER)) {
                error = new FError(EncryptionDatFileConstants.GetErrorDomain(), -1, "invalid encryption dat file");
                return false;
            }
            byte[] salt = theData.Skip(h).Take(8).ToArray();
            // The IV and ciphertext, from byte 52; the HMAC is checked over them before anything
            // is decrypted.
            byte[] signed = theData.Skip(h + 40).ToArray();
            byte[] hmac = new HMACSHA256(DerivedKeyPair.GetDerivedHMACKey(thePassword, salt, KEY_DERIVATION_ROUNDS)).ComputeHash(signed);
            // The HMAC key derives from the password, so a mismatch is reported as a wrong
            // password.
            if (!hmac.SequenceEqual(theData.Skip(h + 8).Take(32))) {
                error = new FError(EncryptionDatFileConstants.GetErrorDomain(), FError.ERROR_INVALID_PASSWORD, "incorrect encryption password");
                return false;
            }
            try {
                byte[] keys = Aes(false, DerivedKeyPair.GetDerivedEncryptionKey(thePassword, salt, KEY_DERIVATION_ROUNDS), signed.Take(16).ToArray(), signed.Skip(16).ToArray());
                // Split 32/32/32 in the order NewDatFileData generated them.
                encryptionKey = keys.Take(32).ToArray();
                hmacKey = keys.Skip(32).Take(32).ToArray();
                blobIdentifierSalt = keys.Skip(64).Take(32).ToArray();
            } catch (Exception e) {
                error = new FError(EncryptionDatFileConstants.GetErrorDomain(), -1, "failed to decrypt encryption dat file: " + e.Message);
                return false;
            }
            return true;
        }

        private static byte[] Aes(bool theEncrypt, byte[] theKey, byte[] theIV, byte[] theData) {
            // AES-256-CBC with PKCS7: encryption adds 1-16 bytes. Decryption with a wrong key
            // normally fails the padding check and throws, which callers turn into an FError.
            using (AesManaged aes = new AesManaged { KeySize = 256, BlockSize = 128, Mode = CipherMode.CBC, Padding = PaddingMode.PKCS7, Key = theKey, IV = theIV })
            using (ICryptoTransform t = theEncrypt ? aes.CreateEncryptor() : aes.CreateDecryptor()) {
                return t.TransformFinalBlock(theData, 0, theData.Length);
            }
        }

        /// <summary>
        /// Cryptographic random bytes for salts, IVs and keys.
        /// </summary>
        private static byte[] RandomBytes(int theLength) {
            byte[] ret = new byte[theLength];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) {
                rng.GetBytes(ret);
            }
            return ret;
        }
    }
}
