/*
 * Derives key material from a password and salt by chained hashing. Each block hashes the previous
 * block, the password and the salt, rehashes the digest count - 1 more times, and is appended
 * until enough bytes are collected. The string constructor UTF-8 encodes the password, and each
 * GetBytes call restarts the chain from an empty first block.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;

namespace Selrinor
{
    /// <summary>
    /// OpenSSL's EVP_BytesToKey: D_i = hash^count(D_(i-1) || password || salt), concatenated.
    /// </summary>
    public class EVPBytesToKey
    {
        private readonly byte[] password;
        private readonly byte[] salt;
        private readonly string hashName;
        private readonly int count;

        public EVPBytesToKey(string thePassword, byte[] theSalt, string theHashName, int theCount)
            : this(Encoding.UTF8.GetBytes(thePassword), theSalt, theHashName, theCount) {
        }

        public EVPBytesToKey(byte[] thePassword, byte[] theSalt, string theHashName, int theCount)
        {
            password = thePassword;
            // A null salt becomes empty, so each block then hashes only the previous block and the
            // password.
            salt = theSalt ?? new byte[0];
            hashName = theHashName;
            count = theCount;
        }

        public byte[] GetBytes(int theLength)
        {
            List<byte> ret = new List<byte>();
            byte[] previous = new byte[0];
            using (HashAlgorithm hash = HashAlgorithm.Create(hashName)) {
                while (ret.Count < theLength) {
                    byte[] input = new byte[previous.Length + password.Length + salt.Length];
                    Buffer.BlockCopy(previous, 0, input, 0, previous.Length);
                    Buffer.BlockCopy(password, 0, input, previous.Length, password.Length);
                    Buffer.BlockCopy(salt, 0, input, previous.Length + password.Length, salt.Length);
                    previous = hash.ComputeHash(input);
                    // A count of 1 or less gives a single hash per block.
                    for (int i = 1; i < count; i++) {
                        previous = hash.ComputeHash(previous);
                    }
                    ret.AddRange(previous);
                }
            }
            // The last block is cut to size: with 32-byte SHA-256 digests, asking for 48 bytes
            // builds two blocks (64 bytes) and returns the first 48.
            return ret.GetRange(0, theLength).ToArray();
        }
    }
}
