using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace VallaDor.Desktop.Core.Security;

/// <summary>
/// Provides secure memory operations for handling sensitive data.
/// </summary>
public static class SecureMemory
{
    /// <summary>
    /// Securely zeros a byte array by overwriting its contents.
    /// Uses <see cref="CryptographicOperations.ZeroMemory(Span{byte})"/> which the JIT
    /// ensures is not eliminated by dead-store optimisation.
    /// </summary>
    public static void Zero(byte[]? data)
    {
        if (data != null)
            CryptographicOperations.ZeroMemory(data);
    }

    /// <summary>
    /// Securely zeros a char array by overwriting its contents.
    /// </summary>
    public static void Zero(char[]? data)
    {
        if (data != null)
            CryptographicOperations.ZeroMemory(MemoryMarshal.AsBytes(data.AsSpan()));
    }
}

/// <summary>
/// A string wrapper that securely zeros its memory when disposed.
/// </summary>
public sealed class SensitiveString : IDisposable
{
    private char[]? _chars;
    private GCHandle _handle;
    private int _disposed;

    private SensitiveString(char[] chars)
    {
        _chars = chars;
        // Pinning keeps the GC from moving the array, which would leave uncleared copies of the
        // characters elsewhere in the heap.
        _handle = GCHandle.Alloc(_chars, GCHandleType.Pinned);
    }

    /// <summary>
    /// Creates a <see cref="SensitiveString"/> from the given string value.
    /// </summary>
    public static SensitiveString FromString(string value) => new(value.ToCharArray());

    /// <summary>
    /// Creates a <see cref="SensitiveString"/> from UTF-8 encoded bytes, then zeros the source bytes.
    /// </summary>
    public static SensitiveString FromBytes(byte[] data)
    {
        try
        {
            // The decoded chars go straight into the pinned buffer, and the finally block clears
            // the caller's bytes even if construction throws.
            return new SensitiveString(Encoding.UTF8.GetChars(data));
        }
        finally
        {
            SecureMemory.Zero(data);
        }
    }

    /// <summary>
    /// Returns a read-only span of the characters. The span should not be held beyond the current call.
    /// </summary>
    public ReadOnlySpan<char> GetChars()
    {
        // _chars is read once into a local, so a concurrent Dispose that nulls the field cannot
        // slip in between the check and the use.
        var chars = _chars;
        ObjectDisposedException.ThrowIf(chars == null || Volatile.Read(ref _disposed) != 0, "SensitiveString");
        return chars.AsSpan();
    }

    /// <summary>
    /// Returns the string value. The caller is responsible for zeroing the result.
    /// </summary>
    public string ToStringValue()
    {
        var chars = _chars;
        ObjectDisposedException.ThrowIf(chars == null || Volatile.Read(ref _disposed) != 0, "SensitiveString");
        // This managed string is a separate copy, and Dispose never clears it.
        return new string(chars);
    }

    /// <summary>
    /// Writes the contents directly to a <see cref="StreamWriter"/> without allocating a managed
    /// string copy, minimising GC-managed residue of the sensitive value.
    /// </summary>
    public async Task WriteToAsync(StreamWriter writer, CancellationToken ct = default)
    {
        var chars = _chars;
        ObjectDisposedException.ThrowIf(chars == null || Volatile.Read(ref _disposed) != 0, "SensitiveString");
        await writer.WriteAsync(chars.AsMemory(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Finalises the <see cref="SensitiveString"/> as a safety net if <see cref="Dispose"/>
    /// was not called. Zeros managed memory and releases the pinned handle.
    /// </summary>
    ~SensitiveString()
    {
        Dispose();
    }

    /// <summary>
    /// Securely zeros and releases the protected string memory.
    /// </summary>
    public void Dispose()
    {
        // The Exchange lets only the first caller run the cleanup, whether it comes from explicit
        // disposal, a repeat call or the finalizer.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;

        if (_chars != null)
        {
            // The chars are zeroed while still pinned, before the handle is released.
            SecureMemory.Zero(_chars);

            if (_handle.IsAllocated)
            {
                _handle.Free();
            }

            _chars = null;
        }

        GC.SuppressFinalize(this);
    }
}
