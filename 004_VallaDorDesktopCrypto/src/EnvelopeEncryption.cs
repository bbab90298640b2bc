using System;
using System.Security.Cryptography;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Crypto
{
    /// <summary>
    /// AES-256-GCM envelope encryption, matching the web frontend's <c>lib/crypto/envelope.ts</c>.
    /// </summary>
    public static class EnvelopeEncryption
    {
        /// <summary>
        /// These must stay equal to AesIvLength and AesTagLength, because every stored envelope is
        /// laid out with these offsets.
        /// </summary>
        private const int IvLength = 12;   // AesIvLength
        private const int TagLength = 16;  // AesTagLength

        /// <summary>
        /// Encrypts data using AES-256-GCM with a random 12-byte IV.
        /// Returns <c>[iv (12 bytes)][tag (16 bytes)][ciphertext]</c> as a single byte array.
        /// </summary>
        public static byte[] Encrypt(ReadOnlySpan<byte> data, ReadOnlySpan<byte> key)
        {
            if (key.Length != CryptoConstants.AesKeyBytes)
                throw new ArgumentException($"AES key must be {CryptoConstants.AesKeyBytes} bytes, got {key.Length}", nameof(key));

            // A fresh random IV per call is required because reusing an IV under the same key
            // breaks GCM confidentiality and authentication.
            Span<byte> iv = stackalloc byte[IvLength];
            RandomNumberGenerator.Fill(iv);

            byte[] ciphertext = new byte[data.Length];
            Span<byte> tag = stackalloc byte[TagLength];

            using var aesGcm = new AesGcm(key, TagLength);
            aesGcm.Encrypt(iv, data, ciphertext, tag);

            // Assemble: iv + tag + ciphertext
            byte[] result = new byte[IvLength + ciphertext.Length + TagLength];
            iv.CopyTo(result.AsSpan(0, IvLength));
            tag.CopyTo(result.AsSpan(IvLength, TagLength));
            ciphertext.CopyTo(result, IvLength + TagLength);

            return result;
        }

        /// <summary>
        /// Decrypts data encrypted with <see cref="Encrypt"/>.
        /// Expects input as <c>[iv (12 bytes)][tag (16 bytes)][ciphertext]</c>.
        /// </summary>
        public static byte[] Decrypt(ReadOnlySpan<byte> envelope, ReadOnlySpan<byte> key)
        {
            if (key.Length != CryptoConstants.AesKeyBytes)
                throw new ArgumentException($"AES key must be {CryptoConstants.AesKeyBytes} bytes, got {key.Length}", nameof(key));

            // An envelope of exactly 28 bytes is valid and decrypts to an empty array.
            int minLength = IvLength + TagLength;
            if (envelope.Length < minLength)
                throw new ArgumentException($"Envelope too short: expected at least {minLength} bytes, got {envelope.Length}", nameof(envelope));

            ReadOnlySpan<byte> iv = envelope[..IvLength];
            ReadOnlySpan<byte> tag = envelope.Slice(IvLength, TagLength);
            ReadOnlySpan<byte> ciphertext = envelope[(IvLength + TagLength)..];

            var plaintext = new byte[ciphertext.Length];

            using var aesGcm = new AesGcm(key, TagLength);
            // Throws AuthenticationTagMismatchException on a wrong key or altered bytes; the
            // plaintext buffer is then not returned.
            aesGcm.Decrypt(iv, ciphertext, tag, plaintext);

            return plaintext;
        }
    }
}
