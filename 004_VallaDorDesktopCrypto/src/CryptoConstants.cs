using System;
using System.Text;

namespace VallaDor.Desktop.Crypto
{
    /// <summary>
    /// Cryptographic constants shared across platforms and servers.
    /// Values must match the web frontend's cryptoConstants.ts exactly.
    /// </summary>
    public static class CryptoConstants
    {
        // HKDF
        public const string HkdfHash = "SHA-256";

        // AES-GCM
        public const int AesIvLength = 12;
        public const int AesTagLength = 16;
        public const int AesKeyBytes = 32;

        // Key sizes
        public const int MasterKeyLength = 64;
        public const int AuthKeyLength = 32;
        public const int EncKeyLength = 32;
        public const int DekLength = 32;
        public const int RecoveryKeyLength = 32;
        public const int KdfSaltLength = 32;

        // Disk key format
        public const int DiskKeyGroupCount = 8;
        /// <summary>
        /// Two bytes per group across eight groups gives 16 random bytes, or 128 bits, per disk
        /// key.
        /// </summary>
        public const int DiskKeyBytesPerGroup = 2; // 16 bits of entropy per group
        /// <summary>
        /// Six digits hold the largest group value, 65535 * 11 = 720,885, so D6 padding never needs
        /// a seventh digit.
        /// </summary>
        public const int DiskKeyDigitsPerGroup = 6; // Enough head-room for 16-bit * 11 (max 720,885)
        public const int DiskKeyMultiplier = 11;

        /// <summary>HKDF salt: empty.</summary>
        public static ReadOnlySpan<byte> HkdfSalt => default;

        /// <summary>
        /// Auth and enc keys share one master key, so only these distinct info strings keep them
        /// apart; changing either string changes every derived key.
        /// </summary>
        public static ReadOnlySpan<byte> HkdfInfoAuth => HkdfInfoAuthBytes;

        public static ReadOnlySpan<byte> HkdfInfoEnc => HkdfInfoEncBytes;

        internal static readonly byte[] HkdfInfoAuthBytes = Encoding.UTF8.GetBytes("vallador-auth-key");
        internal static readonly byte[] HkdfInfoEncBytes = Encoding.UTF8.GetBytes("vallador-enc-key");
    }
}
