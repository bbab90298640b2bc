using System;
using System.Threading;
using VallaDor.Desktop.Core.Security;

namespace VallaDor.Desktop.Crypto
{
    /// <summary>
    /// Holds the derived key split into two independent halves:
    /// the first half (AuthKey) is used for signing, the second half (EncKey) for encryption.
    /// Disposing this instance zeros both halves.
    /// </summary>
    public sealed class DerivedKeys : IDisposable
    {
        private readonly byte[] _authKey;
        private readonly byte[] _encKey;
        private int _disposed;

        /// <summary>
        /// Keeps the caller's arrays without copying, so Dispose zeros them for every holder.
        /// </summary>
        public DerivedKeys(byte[] authKey, byte[] encKey)
        {
            _authKey = authKey;
            _encKey = encKey;
        }

        /// <summary>First half of the derived key — used for signing.</summary>
        public ReadOnlySpan<byte> AuthKey
        {
            get
            {
                // The span points at the live array; one taken before Dispose reads zeros
                // afterwards.
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                return _authKey;
            }
        }

        /// <summary>Second half of the derived key — used for encryption.</summary>
        public ReadOnlySpan<byte> EncKey
        {
            get
            {
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                return _encKey;
            }
        }

        ~DerivedKeys() => Dispose();

        public void Dispose()
        {
            // Exchange lets only the first caller, explicit or finalizer, zero the keys.
            if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

            SecureMemory.Zero(_authKey);
            SecureMemory.Zero(_encKey);
            GC.SuppressFinalize(this);
        }
    }
}
