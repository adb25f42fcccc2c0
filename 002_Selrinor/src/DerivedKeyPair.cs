/*
 * Derives two 32-byte keys, one for encryption and one for HMAC, from a password and salt with
 * PBKDF2 (Rfc2898DeriveBytes). It caches the pair process-wide per password, salt and round count,
 * so repeated lookups skip the slow derivation. The two public static getters share that cache.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor
{
    public class DerivedKeyPair
    {
        /// <summary>
        /// Guarded by locking on the dictionary itself. Entries are never removed, so it grows by
        /// one pair per distinct password, salt and round-count combination.
        /// </summary>
        private static Dictionary<string, DerivedKeyPair> g_derivedKeys = new Dictionary<string, DerivedKeyPair>();

        private byte[] encryptionKey;
        private byte[] hmacKey;

        public static byte[] GetDerivedEncryptionKey(string theEncryptionPassword, byte[] salt, int theKeyDerivationRounds)
        {
            return GetDerivedKeyPair(theEncryptionPassword, salt, theKeyDerivationRounds).EncryptionKey;
        }

        public static byte[] GetDerivedHMACKey(string theEncryptionPassword, byte[] salt, int theKeyDerivationRounds)
        {
            return GetDerivedKeyPair(theEncryptionPassword, salt, theKeyDerivationRounds).HMACKey;
        }

        private static DerivedKeyPair GetDerivedKeyPair(string theEncryptionPassword, byte[] salt, int theKeyDerivationRounds)
        {
            lock (g_derivedKeys)
            {
                // Cache key is password + Base64(salt) + rounds. For example, "pw", salt AQI= and
                // 200000 rounds give "pwAQI=200000".
                string key = theEncryptionPassword + Bytes.EncodeBase64(salt) + theKeyDerivationRounds.ToString();
                if (!g_derivedKeys.ContainsKey(key))
                {
                    DerivedKeyPair derivedKeys = new DerivedKeyPair(theEncryptionPassword, salt, theKeyDerivationRounds);
                    g_derivedKeys.Add(key, derivedKeys);
                }
                return g_derivedKeys[key];
            }
        }

        private DerivedKeyPair(string theEncryptionPassword, byte[] salt, int theKeyDerivationRounds)
        {
            Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(theEncryptionPassword), salt, theKeyDerivationRounds);
            // Successive GetBytes calls continue the same PBKDF2 output stream. The encryption key
            // is the first 32 bytes and the HMAC key the next 32, so swapping these two lines
            // would change both keys.
            this.encryptionKey = pbkdf2.GetBytes(32);
            this.hmacKey = pbkdf2.GetBytes(32);
        }

        public byte[] EncryptionKey
        {
            get
            {
                return this.encryptionKey;
            }
        }

        public byte[] HMACKey
        {
            get
            {
                return this.hmacKey;
            }
        }
    }
}
