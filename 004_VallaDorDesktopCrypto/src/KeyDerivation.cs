using System;
using System.Security.Cryptography;
using System.Text;
using Konscious.Security.Cryptography;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Crypto
{
    /// <summary>
    /// Derives an authentication key and encryption key from a password and salt,
    /// using Argon2id → HKDF-SHA256, matching the web frontend's key derivation pipeline.
    /// </summary>
    public static class KeyDerivation
    {
        /// <summary>
        /// Derives authentication and encryption keys from a password and salt.
        /// </summary>
        public static DerivedKeys DeriveKeys(string password, ReadOnlySpan<byte> salt, KdfParams kdfParams)
        {
            // Step 1: Argon2id hashing
            byte[] masterKey = Argon2idHash(password, salt, kdfParams);
            // The master key is wiped even if HKDF throws; the returned auth and enc keys become
            // the caller's to clear.
            try
            {
                // Step 2: HKDF key expansion
                byte[] authKey = HkdfDerive(masterKey, CryptoConstants.HkdfInfoAuthBytes, CryptoConstants.AuthKeyLength);
                byte[] encKey = HkdfDerive(masterKey, CryptoConstants.HkdfInfoEncBytes, CryptoConstants.EncKeyLength);

                return new DerivedKeys(authKey, encKey);
            }
            finally
            {
                SecureMemory.Zero(masterKey);
            }
        }

        private static byte[] Argon2idHash(string password, ReadOnlySpan<byte> salt, KdfParams kdfParams)
        {
            var passwordBytes = Encoding.UTF8.GetBytes(password);

            try
            {
                using var argon2 = new Argon2id(passwordBytes)
                {
                    Salt = salt.ToArray(),
                    MemorySize = kdfParams.Memory,
                    Iterations = kdfParams.Iterations,
                    DegreeOfParallelism = kdfParams.Parallelism,
                };

                // The output length comes from kdfParams rather than MasterKeyLength, so changing
                // it changes both derived keys.
                return argon2.GetBytes(kdfParams.HashLength);
            }
            finally
            {
                SecureMemory.Zero(passwordBytes);
            }
        }

        private static byte[] HkdfDerive(byte[] ikm, byte[] info, int length)
        {
            // The empty salt here must match CryptoConstants.HkdfSalt; HKDF then uses a
            // zero-filled salt of the hash length.
            return HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, length, Array.Empty<byte>(), info);
        }
    }
}
