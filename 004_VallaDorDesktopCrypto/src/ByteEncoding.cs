/*
 * Converts byte spans to Base64 or lowercase hex text and back through the .NET Convert methods;
 * malformed input to either decoder throws FormatException.
 */
using System;

namespace VallaDor.Desktop.Crypto
{
    /// <summary>
    /// Encoding/decoding helpers, mirroring the web frontend's <c>lib/crypto/encoding.ts</c>.
    /// </summary>
    public static class ByteEncoding
    {
        /// <summary>
        /// None inserts no line breaks, however long the output.
        /// </summary>
        public static string ToBase64(ReadOnlySpan<byte> data)
            => Convert.ToBase64String(data, Base64FormattingOptions.None);

        public static byte[] FromBase64(string base64)
            => Convert.FromBase64String(base64);

        /// <summary>
        /// Bytes 0xAB 0x01 give "ab01".
        /// </summary>
        public static string ToHex(ReadOnlySpan<byte> data)
            => Convert.ToHexStringLower(data);

        public static byte[] FromHex(string hex)
            => Convert.FromHexString(hex);
    }
}
