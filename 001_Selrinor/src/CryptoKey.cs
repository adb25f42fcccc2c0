/*
 * Holds an AES-256 key and IV derived from a password and encrypts or decrypts byte ranges of
 * memory streams with them in CBC mode with PKCS7 padding. Both constructors derive 48 bytes and
 * split them into the 32-byte key and the 16-byte IV. Each encrypt or decrypt call builds a fresh
 * AesManaged from those fields. It pipes the input range through a write-mode CryptoStream into
 * the caller's output stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net.Sockets;
using log4net;

namespace Selrinor
{
	class CryptoKey {
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		private byte[] key;
		private byte[] iv;
		static int ITERATIONS = 1000;
		
		/// <summary>
		/// The salted path runs PBKDF2 (Rfc2898DeriveBytes, 1000 iterations) for 48 bytes. It feeds
		/// those bytes with the same salt into EVPBytesToKey using "SHA1" and 1000 iterations, and
		/// takes 48 bytes from that.
		/// </summary>
		public CryptoKey(string thePassword, byte[] theSalt) {
			Rfc2898DeriveBytes keyAndIV = new Rfc2898DeriveBytes(thePassword, theSalt, ITERATIONS);
			byte[] out1 = new EVPBytesToKey(keyAndIV.GetBytes(48), theSalt, "SHA1", ITERATIONS).GetBytes(48);
			
			this.key = new byte[32];
			this.iv = new byte[16];
			// Bytes 0–31 become the key and bytes 32–47 the IV, matching KeySize 256 and BlockSize
			// 128 in CreateAES.
			Array.Copy(out1, 0, key, 0, 32);
			Array.Copy(out1, 32, iv, 0, 16);
		}
		public CryptoKey(string thePassword) {
			// The unsalted path derives the same 48-byte layout straight from the password with
			// "MD5" and one iteration.
			byte[] out1 = new EVPBytesToKey(thePassword, null, "MD5", 1).GetBytes(48);	// No salt
			
			this.key = new byte[32];
			this.iv = new byte[16];
			Array.Copy(out1, 0, key, 0, 32);
			Array.Copy(out1, 32, iv, 0, 16);
		}

		public static string GetErrorDomain() {
			return "CryptoKeyErrorDomain";
		}
		
		/// <summary>
		/// Appends the encrypted form of length bytes at offset in stream to theOutBuffer, and
		/// returns false with error set on failure.
		/// </summary>
		public bool EncryptIntoBuffer(MemoryStream stream, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
			try {
				using (AesManaged aes = CreateAES()) {
					using (ICryptoTransform transform = aes.CreateEncryptor()) {
						// A disposed CryptoStream disposes the stream it writes into, so it is
						// given this wrapper rather than theOutBuffer itself.
						using (NonDisposableMemoryStream noDisposeOutBuffer = new NonDisposableMemoryStream(theOutBuffer)) {
							using (CryptoStream cryptoStream = new CryptoStream(noDisposeOutBuffer, transform, CryptoStreamMode.Write)) {
								if (!Streams.CopyFromStreamToStream(stream, offset, length, cryptoStream, ref error)) {
									return false;
								}
								// Flush does not end the cipher. The padded final block is written
								// when the CryptoStream is disposed at the end of its using block.
								cryptoStream.Flush();
							}
						}						
					}
				}
		    } catch (Exception e) {
				log.Debug("exception in EncryptIntoBuffer: " + e.Message + "; " + e.StackTrace);
				error = new FError(GetErrorDomain(), -1, "Failed to encrypt: " + e.Message);
				return false;
		    }
		    return true;
		}
		
		/// <summary>
		/// Mirrors EncryptIntoBuffer with a decryptor. A bad key or corrupt padding surfaces as an
		/// exception, often on disposal, and is turned into "Failed to decrypt".
		/// </summary>
		public bool DecryptIntoBuffer(MemoryStream stream, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
		    try {
				using (AesManaged aes = CreateAES()) {
					using (ICryptoTransform transform = aes.CreateDecryptor()) {
						using (NonDisposableMemoryStream noDisposeOutBuffer = new NonDisposableMemoryStream(theOutBuffer)) {
							using (CryptoStream cryptoStream = new CryptoStream(noDisposeOutBuffer, transform, CryptoStreamMode.Write)) {
								if (!Streams.CopyFromStreamToStream(stream, offset, length, cryptoStream, ref error)) {
									return false;
								}
								cryptoStream.Flush();
							}
						}
					}
				}
		    } catch (Exception e) {
				log.Debug("exception in DecryptIntoBuffer (MemoryStream of " + stream.Length + " bytes, offset=" + offset + ",length=" + length + "): " + e.Message + "; " + e.StackTrace);
				error = new FError(GetErrorDomain(), -1, "Failed to decrypt: " + e.Message);
				return false;
		    }
		    return true;
		}
		
		/// <summary>
		/// Sets KeySize before Key so the 32-byte key is accepted.
		/// </summary>
		private AesManaged CreateAES() {
			return new AesManaged {
				KeySize = 256,
				Mode = CipherMode.CBC,
				BlockSize = 128,					
				Padding = PaddingMode.PKCS7,
				Key = key,
				IV = iv
			};
		}
	}
}
