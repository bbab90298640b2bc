using System;
using System.Security.Cryptography;
using System.Text;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Crypto
{
    /// <summary>
    /// SHA-256 hashing utilities for auth keys and recovery keys.
    /// </summary>
    public static class Hashing
    {
        /// <summary>
        /// Computes the hex-encoded SHA-256 hash of the auth key.
        /// </summary>
        public static string HashAuthKey(ReadOnlySpan<byte> authKey)
        {
            // SHA-256 always yields 32 bytes, giving a 64-character lower-case hex string.
            Span<byte> hash = stackalloc byte[32];
            SHA256.HashData(authKey, hash);
            return Convert.ToHexStringLower(hash);
        }

        /// <summary>
        /// Computes the SHA-256 hash of the recovery key (UTF-8 encoded).
        /// Returns the raw hash bytes.
        /// </summary>
        public static byte[] HashRecoveryKey(string recoveryKey)
        {
            // The UTF-8 bytes of the string are hashed, so the Base58 text, not the decoded key
            // bytes, is the input.
            var bytes = Encoding.UTF8.GetBytes(recoveryKey);
            try
            {
                return SHA256.HashData(bytes);
            }
            finally
            {
                // Zeroing runs in finally so the copy is wiped even if hashing throws; the string
                // itself cannot be wiped.
                SecureMemory.Zero(bytes);
            }
        }
    }
}
