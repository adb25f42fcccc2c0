using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Security.Cryptography;
using log4net;

namespace Selrinor {
	/*
	 * Using AES-256 encryption.
	 */
	class CryptoKey {
		/// <summary>
		/// 32-byte key for AES-256 and a 16-byte IV, one AES block. Both are fixed per instance, so
		/// every buffer this instance encrypts uses the same IV.
		/// </summary>
		byte[] key;
		byte[] iv;

		private static readonly ILog log=LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		private static int ITERATIONS = 1000;

		// When a password is created, these are used to generate the key and iv.
		public CryptoKey(string thePassword, byte[] theSalt) {
			// PBKDF2 with 1000 iterations, whose output is then passed through EVPBytesToKey with
			// SHA1 and the same salt. Changing the iteration count, digest or salt yields a
			// different key, and existing data will no longer decrypt.
			var pkcs5Key = new Rfc2898DeriveBytes(thePassword, theSalt, ITERATIONS);

			//Get the 48 bytes of key data then split to set the Key and IV.
			var openSSLKey = new EVPBytesToKey(pkcs5Key.GetBytes(48), theSalt, "SHA1", ITERATIONS);
			// 48 bytes is the 32-byte key followed by the 16-byte IV.
			byte[] derivedKey = openSSLKey.GetBytes(48);

			key = new byte[32];
			iv = new byte[16];

			Buffer.BlockCopy(derivedKey, 0, key, 0, 32);
			Buffer.BlockCopy(derivedKey, 32, iv, 0, 16);
		}

		// Used to generate the key and iv from a hex encoded key.
		public CryptoKey(string thePassword) {
			// MD5, one round and no salt. Any change to these yields a different key and IV.
			var openSSLKey = new EVPBytesToKey(thePassword, null, "MD5", 1);
			byte[] derivedKey = openSSLKey.GetBytes(48);

			key = new byte[32];
			iv = new byte[16];

			Buffer.BlockCopy(derivedKey, 0, key, 0, 32);
			Buffer.BlockCopy(derivedKey, 32, iv, 0, 16);
		}

		public static string GetErrorDomain() {
			return "CryptoKeyErrorDomain";
		}

		/*
		 * Reads from the provided offset to encrypt and writes it to the output stream.
		 */
		public bool EncryptIntoBuffer(MemoryStream stream, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
		  try {
		    // Encrypts into provided output stream

		    using (AesManaged aes = CreateAES()) {
		      using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
		        // Disposing a CryptoStream also disposes the stream it wraps. This wrapper sits in
		        // between so that theOutBuffer is left for the caller to read.
		        using (NonDisposableMemoryStream nonDisposableOutStream = new NonDisposableMemoryStream(theOutBuffer)) {
		          using (CryptoStream cryptoStream=new CryptoStream(nonDisposableOutStream, encryptor, CryptoStreamMode.Write)) {
		            // On a failed copy, error is set by the copy and theOutBuffer may already hold
		            // partial output.
		            if (!Streams.CopyFromStreamToStream(stream, offset, length, cryptoStream, ref error)) {
		              return false;
		            }
		            // Flush does not emit the final padded block. That block is written when the
		            // CryptoStream is disposed at the end of this using.
		            cryptoStream.Flush();
		          }
		        }
		      }
		    }
		  } catch (Exception e) {
		    // Any exception, including a padding error on decrypt, becomes an FError with code -1.
		    log.Debug("exception in EncryptIntoBuffer: "+ e.Message +"; "+ e.StackTrace);
		    error=new FError(GetErrorDomain(), -1, "Failed to encrypt: "+ e.Message);
		    return false;
		  }
		  return true;
		}

		/*
		 * Reads from the provided offset to decrypt and writes it to the output stream.
		 */
		public bool DecryptIntoBuffer(MemoryStream stream, long offset, long length, MemoryStream theOutBuffer, ref FError error) {
		  try {
		    // Decrypts into provided output stream
		    using (AesManaged aes = CreateAES()) {
		      using (ICryptoTransform decryptor = aes.CreateDecryptor()) {
		        using (NonDisposableMemoryStream nonDisposableOutStream = new NonDisposableMemoryStream(theOutBuffer)) {
		          using (CryptoStream cryptoStream=new CryptoStream(nonDisposableOutStream, decryptor, CryptoStreamMode.Write)) {
		            if (!Streams.CopyFromStreamToStream(stream, offset, length, cryptoStream, ref error)) {
		              return false;
		            }
		            cryptoStream.Flush();
		          }
		        }
		      }
		    }
		  } catch (Exception e) {
		    log.Debug("exception in DecryptIntoBuffer (MemoryStream of "+ stream.Length +" bytes, offset="+ offset +",length="+ length +"): "+ e.Message +"; "+ e.StackTrace);
		    error=new FError(GetErrorDomain(), -1, "Failed to decrypt: "+ e.Message);
		    return false;
		  }
		  return true;
		}

		/// <summary>
		/// A fresh cipher is made per call, always with the instance's key and IV, in CBC mode with
		/// PKCS7 padding.
		/// </summary>
		private AesManaged CreateAES() {
		  return new AesManaged {
		      KeySize = 256,
		      Mode = CipherMode.CBC,
		      BlockSize = 128,
		      Padding = PaddingMode.PKCS7,                        
		      Key = this.key, 
		      IV = this.iv
		  };
		}
	}
}
