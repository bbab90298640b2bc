/*
 * Checks key derivation settings when the record is constructed, so any instance that exists meets
 * each minimum. A null or empty algorithm throws ArgumentException, and each numeric value below
 * its floor throws ArgumentOutOfRangeException. Default is built through the same checks.
 */
using System;

namespace VallaDor.Desktop.Crypto
{
    /// <summary>
    /// Argon2id key derivation function parameters.
    /// Memory is expressed in KiB (1 KiB = 1024 bytes).
    /// </summary>
    public sealed record KdfParams(
        string Algorithm,
        int Memory,
        int Iterations,
        int Parallelism,
        int HashLength)
    {
        /// <summary>
        /// This property redeclares the positional parameter, so the check runs in the constructor;
        /// null and "" both throw.
        /// </summary>
        public string Algorithm { get; } = string.IsNullOrEmpty(Algorithm)
            ? throw new ArgumentException("Algorithm must not be empty", nameof(Algorithm))
            : Algorithm;

        /// <summary>
        /// The floor is 1024 KiB; Default's 65536 KiB is 64 MiB (65536 / 1024).
        /// </summary>
        public int Memory { get; } = Memory >= 1024
            ? Memory
            : throw new ArgumentOutOfRangeException(nameof(Memory), Memory, "Memory must be at least 1024 KiB (1 MB)");

        /// <summary>
        /// Zero or negative passes are rejected.
        /// </summary>
        public int Iterations { get; } = Iterations >= 1
            ? Iterations
            : throw new ArgumentOutOfRangeException(nameof(Iterations), Iterations, "Iterations must be at least 1");

        public int Parallelism { get; } = Parallelism >= 1
            ? Parallelism
            : throw new ArgumentOutOfRangeException(nameof(Parallelism), Parallelism, "Parallelism must be at least 1");

        /// <summary>
        /// Output must be at least 32 bytes; Default's 64 bytes passes.
        /// </summary>
        public int HashLength { get; } = HashLength >= 32
            ? HashLength
            : throw new ArgumentOutOfRangeException(nameof(HashLength), HashLength, "HashLength must be at least 32 bytes");

        /// <summary>
        /// Defaults: 64 MiB memory, 3 iterations, 4 parallel lanes, 64-byte output.
        /// </summary>
        public static readonly KdfParams Default = new(
            Algorithm: "argon2id",
            Memory: 65536,
            Iterations: 3,
            Parallelism: 4,
            HashLength: 64);
    }
}
