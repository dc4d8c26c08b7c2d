using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security;

namespace TelreRix.Core;

/// <summary>
/// A password held in memory that's cleared the moment it's disposed, so it can't turn up in
/// a memory dump, page file or later allocation. It's handed on as <c>char*</c>, never as a
/// <c>string</c>: strings move, get copied and linger where nothing gets cleared.
/// </summary>
public sealed class SecretBuffer : IDisposable
{
    private nint _pointer;
    private readonly bool _fromSecureString;

    private SecretBuffer(nint pointer, int length, bool fromSecureString)
    {
        _pointer = pointer;
        Length = length;
        _fromSecureString = fromSecureString;
    }

    public int Length { get; }
    /// <summary>
    /// Disposal is tracked only by the pointer being zero, so there is no separate flag to keep in
    /// step.
    /// </summary>
    public bool IsDisposed => _pointer == nint.Zero;

    /// <summary>
    /// The text, for handing straight to a Win32/LSA call as <c>char*</c>. Don't keep it, and
    /// don't convert it to a .NET string.
    /// </summary>
    public unsafe nint Pointer
    {
        get
        {
            if (_pointer == nint.Zero) throw new ObjectDisposedException(nameof(SecretBuffer));
            return _pointer;
        }
    }

    /// <summary>
    /// A view of the text. Valid only while the buffer is alive; don't keep the span, and
    /// don't copy it into a string.
    /// </summary>
    public unsafe ReadOnlySpan<char> Span => new((char*)Pointer, Length);

    public static SecretBuffer FromSecureString(SecureString value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // value.Length counts characters without the terminator. The unmanaged copy has a
        // terminator after them.
        var pointer = Marshal.SecureStringToGlobalAllocUnicode(value);
        return new SecretBuffer(pointer, value.Length, fromSecureString: true);
    }

    /// <summary>
    /// One extra char is allocated for the terminator, e.g. 24 chars take (24 + 1) * 2 = 50 bytes.
    /// </summary>
    public static unsafe SecretBuffer FromChars(ReadOnlySpan<char> value)
    {
        // Marshal's allocator, not NativeMemory: SecureStringToGlobalAllocUnicode (above)
        // uses HGlobal, so both buffers are zeroed and freed the same way.
        var pointer = Marshal.AllocHGlobal((value.Length + 1) * sizeof(char));
        var span = new Span<char>((void*)pointer, value.Length + 1);
        value.CopyTo(span);
        span[value.Length] = '\0';
        return new SecretBuffer(pointer, value.Length, fromSecureString: false);
    }

    public unsafe void Dispose()
    {
        // The swap makes a second or concurrent Dispose see zero and return. Without it the buffer
        // could be freed twice.
        var pointer = Interlocked.Exchange(ref _pointer, nint.Zero);
        if (pointer == nint.Zero) return;

        if (_fromSecureString)
        {
            // Zeroes and frees its own allocation.
            Marshal.ZeroFreeGlobalAllocUnicode(pointer);
            return;
        }

        // This zeroes (Length + 1) * 2 bytes, the whole allocation including the terminator,
        // before it is freed.
        CryptographicOperations.ZeroMemory(new Span<byte>((void*)pointer, (Length + 1) * sizeof(char)));
        Marshal.FreeHGlobal(pointer);
    }
}
