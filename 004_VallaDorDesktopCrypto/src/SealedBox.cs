using System;
using Sodium;

namespace VallaDor.Desktop.Crypto
{
    /// <summary>
    /// Anonymous public-key encryption (crypto_box_seal) for recovery secrets.
    ///
    /// The holder publishes a Curve25519 key pair. Data sealed with the public key
    /// can only be decrypted by the holder of the private key.
    /// </summary>
    public static class SealedBox
    {
        private const int X25519KeyLength = 32;
        /// <summary>
        /// Generates a new X25519 (Curve25519) key pair.
        /// Returns raw 32-byte public key and 32-byte private key.
        /// </summary>
        public static (byte[] PublicKey, byte[] PrivateKey) GenerateKeyPair()
        {
            // Libsodium produces 32-byte keys, which meet the length checks in Encrypt and
            // Decrypt.
            var keyPair = PublicKeyBox.GenerateKeyPair();
            return (keyPair.PublicKey, keyPair.PrivateKey);
        }

        /// <summary>
        /// Seals plaintext data with the recipient's public key.
        /// Matches JavaScript sodium.crypto_box_seal(message, publicKey).
        /// Only the holder of the matching private key can decrypt.
        /// </summary>
        public static byte[] Encrypt(byte[] data, byte[] recipientPublicKey)
        {
            ArgumentNullException.ThrowIfNull(data);
            ArgumentNullException.ThrowIfNull(recipientPublicKey);

            if (recipientPublicKey.Length != X25519KeyLength)
                throw new ArgumentException(
                    $"Public key must be {X25519KeyLength} bytes, got {recipientPublicKey.Length}",
                    nameof(recipientPublicKey));

            // The result is 48 bytes longer than the input: a 32-byte ephemeral public key
            // followed by a 16-byte MAC.
            return SealedPublicKeyBox.Create(data, recipientPublicKey);
        }

        /// <summary>
        /// Decrypts a sealed ciphertext using the recipient's private key.
        /// Matches JavaScript sodium.crypto_box_seal_open(ciphertext, publicKey, privateKey).
        /// </summary>
        public static byte[] Decrypt(byte[] ciphertext, byte[] privateKey, byte[] publicKey)
        {
            ArgumentNullException.ThrowIfNull(ciphertext);
            ArgumentNullException.ThrowIfNull(privateKey);
            ArgumentNullException.ThrowIfNull(publicKey);

            if (privateKey.Length != X25519KeyLength)
                throw new ArgumentException(
                    $"Private key must be {X25519KeyLength} bytes, got {privateKey.Length}",
                    nameof(privateKey));

            if (publicKey.Length != X25519KeyLength)
                throw new ArgumentException(
                    $"Public key must be {X25519KeyLength} bytes, got {publicKey.Length}",
                    nameof(publicKey));

            // The public key has to belong to the private key, because sealing derived the nonce
            // from the recipient's public key; a mismatched pair fails to open.
            return SealedPublicKeyBox.Open(ciphertext, privateKey, publicKey);
        }
    }
}
