/*
 * Keeps PBKDF2-SHA256 key pairs in memory so that, through the shared instance, each password,
 * salt and iteration count is derived only once per process. Lookup and derivation both run under
 * one lock on the instance. Concurrent callers therefore wait while a derivation runs, and a
 * second identical request then finds the first one's entry. Entries are only added, never
 * removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using log4net;
using System.Reflection;

namespace Selrinor
{
    /// <summary>
    /// Caches derived encryption keys using pbkdf2 from the encryption password. 
    /// Deriving keys is extremely slow. It's better if we only do it once per encryption password.
    /// </summary>
    public class DerivedKeyPairCache
    {
        /// <summary>
        /// Two 32-byte keys: the encryption key first and the HMAC key second.
        /// </summary>
        public class KeyPair {
            public byte[] EncryptionKey { get; set; }
            public byte[] HMACKey { get; set; }
        }
        
        /// <summary>
        /// Single process-wide cache; separate instances would not share entries.
        /// </summary>
        public static DerivedKeyPairCache Shared {
            get {
                return _shared;
            }
        }

        private List<Entry> _entries = new List<Entry>();

        /// <summary>
        /// Scans the entries one by one for an exact match of password, salt bytes and iteration
        /// count, and on a miss derives and stores a new pair. Every matching call gets the same
        /// stored KeyPair object.
        /// </summary>
        public KeyPair GetPBKDF2SHA256DerivedKeys(string theEncryptionPassword, byte[] theSalt, int theIterations) {

            KeyPair ret = null;
            lock (this) {
                // Search for Entry.
                foreach (Entry entry in _entries) {
                    if (entry.EncryptionPassword.Equals(theEncryptionPassword) && theSalt.SequenceEqual(entry.Salt) && theIterations == entry.Iterations) {
                        ret = entry.KeyPair;
                        break;
                    }
                }
                
                if (ret == null) {
                    using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(theEncryptionPassword, theSalt, theIterations, HashAlgorithmName.SHA256))
                    {
                        log.Debug("deriving bytes");
                        // Successive GetBytes calls continue the same PBKDF2 output, so these are
                        // bytes 0 to 31 and 32 to 63 of one 64-byte derivation.
                        byte[] encryptionKey = derive.GetBytes(32);
                        byte[] hmacKey = derive.GetBytes(32);
                        log.Debug("derived bytes");
                        
                        Entry entry = new Entry();
                        entry.EncryptionPassword = theEncryptionPassword;
                        entry.Salt = theSalt;
                        entry.Iterations = theIterations;
                        entry.KeyPair = new KeyPair();
                        entry.KeyPair.EncryptionKey = encryptionKey;
                        entry.KeyPair.HMACKey = hmacKey;
                        _entries.Add(entry);
                        ret = entry.KeyPair;
                    }
                }
            }
            return ret;
        }
        
        #region Entry
        /// <summary>
        /// One cache entry: the lookup inputs (password, salt, iterations) and the pair derived
        /// from them.
        /// </summary>
        private class Entry {
            public string EncryptionPassword { get; set; }
            public byte[] Salt { get; set; }
            public int Iterations { get; set; }
            public KeyPair KeyPair { get; set; }
        }
        #endregion
        
        private static DerivedKeyPairCache _shared = new DerivedKeyPairCache();

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
