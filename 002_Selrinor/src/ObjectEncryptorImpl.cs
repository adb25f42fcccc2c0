/*
 * Encrypts and decrypts stored objects in two formats. V1 data is encrypted straight into an
 * output buffer. V2 writing takes a master IV and a combined data IV plus symmetric key, and those
 * parts can be read back from an encrypted object's header. Decryption has two overloads, one of
 * which also takes a BlobKey.
 */
namespace Selrinor {
    public interface ObjectEncryptorImpl {
        /// <summary>
        /// Eg: "&lt;uuid&gt;/encryptionv3.dat"
        /// </summary>
        bool EnsureDatFileExistsAtTarget(TargetConnectionDelegate theTCD, ref FError error);
        bool EncryptV1DataIntoBuffer(System.IO.MemoryStream stream, long offset, long length, System.IO.MemoryStream theOutBuffer, ref FError error);
        bool WriteV2EncryptedObjectFromDataIntoBuffer(System.IO.MemoryStream stream, long offset, long length, byte[] theMasterIV, byte[] theDataIVAndSymmetricKey, System.IO.MemoryStream theOutBuffer, ref FError error);
        /// <summary>
        /// Hashes only the offset and length range of the stream, so callers must pass the same
        /// range they encrypt.
        /// </summary>
        byte[] GetSHA1HashForV2Data(System.IO.MemoryStream stream, long offset, long length);
        bool DecryptObjectIntoBuffer(System.IO.MemoryStream theInBuffer, long offset, long length, System.IO.MemoryStream theOutBuffer, ref FError error);
        bool DecryptObjectIntoBuffer(System.IO.MemoryStream theInBuffer, long offset, long length, BlobKey theBlobKey, System.IO.MemoryStream theOutBuffer, ref FError error);
        bool GetMasterIVDataIVAndSymmetricKeyFromEncryptedObjectHeader(System.IO.MemoryStream theEncryptedObjectHeader, ref byte[] outMasterIV, ref byte[] outDataIVAndSymmetricKey, ref FError error);
    }
}
