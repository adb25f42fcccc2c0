/*
 * Wraps AesCryptoServiceProvider as AES-256-CBC with PKCS7 padding, for both one-shot byte-array
 * work and stream-based encryption and decryption. Every method builds a fresh provider through
 * New and creates a transform from the caller's key and IV. Any exception is turned into an FError
 * that carries the caller's error domain, and the method returns false. The byte-array methods
 * process data from offset for length bytes in one TransformFinalBlock call. The stream methods
 * push a range of the input through a CryptoStream into the caller's output stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;
namespace Selrinor
{
	public static class AesCBC256
	{
		/// <summary>
		/// On success, result holds the padded ciphertext, whose length is a multiple of 16 bytes.
		/// On failure, result stays null.
		/// </summary>
		public static bool Encrypt(byte[] key, byte[] iv, byte[] data, int offset, int length, out byte[] result, string errorDomain, ref FError error)
		{
			result = null;
			try {
				using (AesCryptoServiceProvider provider = New()) {
					using (ICryptoTransform encryptor = provider.CreateEncryptor(key, iv)) {
						result = encryptor.TransformFinalBlock(data, offset, length);
						return true;
					}
				}
			} catch (System.Exception e) {
				error = new FError(errorDomain, -1, "Failed to encrypt: " + e.Message);
				return false;
			}
		}

		/// <summary>
		/// Strips the PKCS7 padding, so a wrong key or corrupted input typically throws a padding
		/// error and ends in the catch.
		/// </summary>
		public static bool Decrypt(byte[] key, byte[] iv, byte[] data, int offset, int length, out byte[] result, string errorDomain, ref FError error)
		{
			result = null;
			try {
				using (AesCryptoServiceProvider provider = New()) {
					using (ICryptoTransform decryptor = provider.CreateDecryptor(key, iv)) {
						result = decryptor.TransformFinalBlock(data, offset, length);
						return true;
					}
				}
			} catch (System.Exception e) {
				error = new FError(errorDomain, -1, "Failed to decrypt: " + e.Message);
				return false;
			}
		}

		public static bool EncryptStream(byte[] key, byte[] iv, MemoryStream input, string fromDesc, long offset, long length, MemoryStream output, String toDesc, String errorDomain, ref FError error)
		{
			try {
				using (AesCryptoServiceProvider provider = New()) {
					using (ICryptoTransform encryptor = provider.CreateEncryptor(key, iv)) {
						// CryptoStream closes the stream it writes to when it is disposed, so
						// output is passed in through NonDisposableMemoryStream rather than
						// directly.
						using (NonDisposableMemoryStream wrappedOutput = new NonDisposableMemoryStream(output)) {
							using (CryptoStream cryptoStream = new CryptoStream(wrappedOutput, encryptor, CryptoStreamMode.Write)) {
								if (!Streams.CopyFromStreamToStream(input, fromDesc, offset, length, cryptoStream, toDesc, ref error)) {
									return false;
								}
								// Flush does not write the final padded block. That block is
								// written when the using block disposes cryptoStream, before
								// control returns to the caller.
								cryptoStream.Flush();
								return true;
							}
						}
					}
				}
			} catch (System.Exception e) {
				error = new FError(errorDomain, -1, "Failed to encrypt: " + e.Message);
				return false;
			}
		}

		public static bool DecryptStream(byte[] key, byte[] iv, MemoryStream input, string fromDesc, long offset, long length, MemoryStream output, String toDesc, String errorDomain, ref FError error)
		{
			try {
				using (AesCryptoServiceProvider provider = New()) {
					using (ICryptoTransform decryptor = provider.CreateDecryptor(key, iv)) {
						using (NonDisposableMemoryStream wrappedOutput = new NonDisposableMemoryStream(output)) {
							using (CryptoStream cryptoStream = new CryptoStream(wrappedOutput, decryptor, CryptoStreamMode.Write)) {
								if (!Streams.CopyFromStreamToStream(input, fromDesc, offset, length, cryptoStream, toDesc, ref error)) {
									return false;
								}
								// The final block is decrypted and unpadded when cryptoStream is
								// disposed. A padding error thrown at that point is caught below,
								// so the method returns false despite the return true here.
								cryptoStream.Flush();
								return true;
							}
						}
					}
				}
			} catch (System.Exception e) {
				error = new FError(errorDomain, -1, "Failed to decrypt: " + e.Message);
				return false;
			}
		}

		/// <summary>
		/// The configuration shared by all four methods: 256-bit key, 128-bit block, CBC chaining
		/// and PKCS7 padding.
		/// </summary>
		private static AesCryptoServiceProvider New()
		{
			return new AesCryptoServiceProvider() {
				KeySize = 256,
				BlockSize = 128,
				Mode = CipherMode.CBC,
				Padding = PaddingMode.PKCS7
			};
		}
	}
}
