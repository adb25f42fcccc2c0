/*
 * Holds an AES encryption key and an HMAC key, and uses them to encrypt, decrypt and sign data.
 * The keys come either from a password stretched with PBKDF2-SHA256 through the shared
 * DerivedKeyPairCache, or from an already derived 64-byte buffer that is split in half. Encrypt
 * puts a fresh random IV in front of AES-256-CBC output from AesCBC256, and Decrypt expects that
 * same layout. Failures are reported through the FError ref parameter together with a null return.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using log4net;
namespace Selrinor
{
	public class APIAuthenticator
	{
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Filled only by the Init overloads. Encrypt and Decrypt use _encryptionKey, and
		/// Base64HMACForDateString uses _hmacKey.
		/// </summary>
		private byte[] _encryptionKey;
		private byte[] _hmacKey;

		/// <summary>
		/// Length of the IV that Encrypt writes at the front of its output and Decrypt reads back.
		/// It equals the 128-bit AES block size.
		/// </summary>
		private static int IV_LENGTH = 16;
		private static string APP_PASSWORD_SALT = "WHATEV!r";
		public static int APP_PASSWORD_DERIVATION_ROUNDS = 2000;

		/// <summary>
		/// Builds a new byte array from the fixed salt string on every read, so a caller can't
		/// alter the stored salt through the returned array.
		/// </summary>
		public static byte[] Salt {
			get {
				return Encoding.UTF8.GetBytes(APP_PASSWORD_SALT);
			}
		}

		/// <summary>
		/// Returns null, with error set, when key derivation throws inside Init.
		/// </summary>
		public static APIAuthenticator NewWithAppPassword(String thePassword, ref FError error)
		{
			log.Info("creating APIAuthenticator");
			APIAuthenticator ret = new APIAuthenticator().Init(thePassword, ref error);
			log.Info("created APIAuthenticator");
			return ret;
		}

		/// <summary>
		/// The buffer must hold at least 64 bytes. The first 32 become the encryption key and the
		/// next 32 become the HMAC key.
		/// </summary>
		public static APIAuthenticator NewWithDerivedAppPassword(byte[] theDerivedAppPassword, ref FError error)
		{
			return new APIAuthenticator().Init(theDerivedAppPassword, ref error);
		}

		public string GetErrorDomain()
		{
			return "APIAuthenticatorErrorDomain";
		}

		public String Password { get; private set; }


		/// <summary>
		/// Signs the UTF-8 bytes of the date string followed by theData as one continuous
		/// HMAC-SHA256 input. With null data only the date string is signed. The 32-byte MAC is
		/// returned as Base64.
		/// </summary>
		public String Base64HMACForDateString(String theDateString, byte[] theData)
		{
			byte[] hmac = null;
			using (HMACSHA256 hmacer = new HMACSHA256(this._hmacKey)) {
				byte[] stringData = Encoding.UTF8.GetBytes(theDateString);
				if (theData != null) {
					// Feeds in the date string without finishing the hash, so the data bytes that
					// follow are appended to the same MAC input.
					hmacer.TransformBlock(stringData, 0, stringData.Length, stringData, 0);
					hmacer.TransformFinalBlock(theData, 0, theData.Length);
				} else {
					hmacer.TransformFinalBlock(stringData, 0, stringData.Length);
				}
				hmac = hmacer.Hash;
			}
			return Bytes.EncodeBase64(hmac);
		}

		public byte[] Encrypt(byte[] thePlaintext, ref FError error)
		{
			if (thePlaintext == null) {
				error = new FError(GetErrorDomain(), -1, "plain text input was null");
				return null;
			}

			// A fresh random IV for each call makes the same plaintext encrypt to different bytes
			// each time.
			byte[] iv = new byte[IV_LENGTH];
			using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider()) {
				rng.GetBytes(iv);
			}

			byte[] ciphertext;
			if (!AesCBC256.Encrypt(this._encryptionKey, iv, thePlaintext, 0, thePlaintext.Length, out ciphertext, GetErrorDomain(), ref error)) {
				return null;
			}

			// The output is the IV followed by the ciphertext. For example, a 5-byte plaintext
			// pads to one 16-byte block, giving 16 + 16 = 32 bytes. A 16-byte plaintext gains a
			// full padding block, giving 48 bytes.
			using (MemoryStream ms = new MemoryStream()) {
				ms.Write(iv, 0, iv.Length);
				ms.Write(ciphertext, 0, ciphertext.Length);
				return ms.ToArray();
			}
		}

		public byte[] Decrypt(byte[] theCiphertext, ref FError error)
		{
			if (theCiphertext == null) {
				error = new FError(GetErrorDomain(), -1, "ciphertext input was null");
				return null;
			}
			// Splits the input the way Encrypt laid it out. For a 48-byte input, bytes 0–15 are
			// the IV and bytes 16–47 are the 32-byte ciphertext.
			byte[] iv = new byte[IV_LENGTH];
			Buffer.BlockCopy(theCiphertext, 0, iv, 0, IV_LENGTH);

			byte[] ciphertext = new byte[theCiphertext.Length - iv.Length];
			Buffer.BlockCopy(theCiphertext, IV_LENGTH, ciphertext, 0, ciphertext.Length);

			byte[] plaintext;
			// A wrong key or damaged ciphertext surfaces here as a false return, with error set by
			// AesCBC256.
			if (!AesCBC256.Decrypt(this._encryptionKey, iv, ciphertext, 0, ciphertext.Length, out plaintext, GetErrorDomain(), ref error)) {
				return null;
			}
			return plaintext;
		}

		/// <summary>
		/// Private so that instances only come from the two factories, which run Init.
		/// </summary>
		private APIAuthenticator()
		{ }

		private APIAuthenticator Init(String thePassword, ref FError error)
		{
			try {
				byte[] salt = APIAuthenticator.Salt;

				// The shared cache derives both keys from the password, the fixed salt and 2000
				// rounds. Any exception it throws becomes an FError.
				DerivedKeyPairCache.KeyPair derivedKeys = DerivedKeyPairCache.Shared.GetPBKDF2SHA256DerivedKeys(thePassword, salt, APP_PASSWORD_DERIVATION_ROUNDS);
				this._encryptionKey = derivedKeys.EncryptionKey;
				this._hmacKey = derivedKeys.HMACKey;
				return this;
			} catch (Exception e) {
				error = new FError(GetErrorDomain(), -1, e.Message);
				return null;
			}
		}

		private APIAuthenticator Init(byte[] theDerivedAppPassword, ref FError error)
		{
			this._encryptionKey = new byte[32];
			Buffer.BlockCopy(theDerivedAppPassword, 0, this._encryptionKey, 0, 32);

			this._hmacKey = new byte[32];
			Buffer.BlockCopy(theDerivedAppPassword, 32, this._hmacKey, 0, 32);

			return this;
		}
	}
}
