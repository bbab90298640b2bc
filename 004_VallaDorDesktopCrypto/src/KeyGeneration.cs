using System;
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using VallaDor.Desktop.Core.Security;
using SimpleBase;

namespace VallaDor.Desktop.Crypto
{
    /// <summary>
    /// Cryptographic key generation matching the backend's CryptoHelper and the web frontend.
    /// </summary>
    public static class KeyGeneration
    {
        /// <summary>Generates a random 32-byte data encryption key (DEK).</summary>
        public static byte[] GenerateDek()
        {
            return RandomNumberGenerator.GetBytes(CryptoConstants.DekLength);
        }

        /// <summary>Generates a random 32-byte KDF salt.</summary>
        public static byte[] GenerateSalt()
        {
            return RandomNumberGenerator.GetBytes(CryptoConstants.KdfSaltLength);
        }

        /// <summary>
        /// Generates a new disk key in the format: "NNNNNN-NNNNNN-...-NNNNNN" (8 groups of 6 digits).
        ///
        /// Each group is derived from 2 random bytes (16 bits of entropy) as:
        ///   <c>digit = uint16BigEndian(2 random bytes) * 11</c>
        ///
        /// The maximum produced value is 65535 * 11 = 720,885, which fits in 6 digits.
        /// This is NOT a full 999,999 range — the multiplier by 11 is part of the protocol
        /// and must be preserved exactly.
        /// </summary>
        public static string GenerateDiskKey()
        {
            // Each group uses exactly two bytes with no rejection step, so every 16-bit value from
            // 0 to 65535 is equally likely.
            var rawBytes = RandomNumberGenerator.GetBytes(CryptoConstants.DiskKeyGroupCount * CryptoConstants.DiskKeyBytesPerGroup);
            try
            {
                // Eight 6-digit groups plus seven dashes make a 55-character key.
                Span<char> output = stackalloc char[CryptoConstants.DiskKeyGroupCount * CryptoConstants.DiskKeyDigitsPerGroup + (CryptoConstants.DiskKeyGroupCount - 1)];
                int pos = 0;

                for (int i = 0; i < CryptoConstants.DiskKeyGroupCount; i++)
                {
                    // Read 2 bytes as a big-endian uint16, then multiply by 11
                    int group = BinaryPrimitives.ReadUInt16BigEndian(rawBytes.AsSpan(i * CryptoConstants.DiskKeyBytesPerGroup)) * CryptoConstants.DiskKeyMultiplier;

                    if (i > 0)
                        output[pos++] = '-';

                    // Write as a zero-padded 6-character string directly (no intermediate allocation per group)
                    group.TryFormat(output[pos..], out _, "D6", CultureInfo.InvariantCulture);
                    // Advances by the fixed width rather than the written count, which is correct
                    // only because D6 always writes exactly six digits here.
                    pos += CryptoConstants.DiskKeyDigitsPerGroup;
                }

                return output[..pos].ToString();
            }
            finally
            {
                SecureMemory.Zero(rawBytes);
            }
        }

        /// <summary>
        /// Generates a recovery key: 32 random bytes encoded as Base58.
        /// This matches the web frontend's generateRecoveryKey().
        /// </summary>
        public static string GenerateRecoveryKey()
        {
            var keyBytes = RandomNumberGenerator.GetBytes(CryptoConstants.RecoveryKeyLength);
            try
            {
                // The Bitcoin alphabet must match the web frontend, or keys generated on one side
                // will not decode on the other.
                return Base58.Bitcoin.Encode(keyBytes);
            }
            finally
            {
                SecureMemory.Zero(keyBytes);
            }
        }
    }
}
