/*
 * Keeps named secrets in the LSA private-data store through P/Invoke into advapi32. Each public
 * call opens its own policy handle with just the access it needs, wraps the name in an LsaString,
 * makes one LSA call and disposes both, so no handle outlives a call. Reads go through Read, which
 * lends the returned bytes to a callback as chars and zeroes them before freeing, so callers get a
 * yes or no and never the text. A non-zero status becomes a Win32Exception through Check. The
 * exception is object-not-found, which Delete and Read handle themselves.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace TelreRix.Core.Native;

/// <summary>
/// The password kept on this computer by Windows itself (the LSA "Secrets" store), read and
/// written through the public LSA API. Nothing is stored in plain text on disk.
/// </summary>
public sealed class LsaSecretStore : ISecretStore
{
    private const uint PolicyGetPrivateInformation = 0x4;
    private const uint PolicyCreateSecret = 0x20;
    /// <summary>
    /// Delete and Read compare against this status before Check, so a missing name gives a plain
    /// result instead of an exception.
    /// </summary>
    private const uint StatusObjectNameNotFound = 0xC0000034;

    [DllImport("advapi32.dll", EntryPoint = "LsaOpenPolicy")]
    private static extern uint LsaOpenPolicy(nint systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes,
        uint desiredAccess, out nint policyHandle);

    [DllImport("advapi32.dll", EntryPoint = "LsaStorePrivateData")]
    private static extern uint LsaStorePrivateData(nint policyHandle, ref LSA_UNICODE_STRING keyName,
        ref LSA_UNICODE_STRING privateData);

    /// <summary>
    /// The same entry point with a null data pointer, which LSA treats as deleting the secret.
    /// </summary>
    [DllImport("advapi32.dll", EntryPoint = "LsaStorePrivateData")]
    private static extern uint LsaStorePrivateDataNull(nint policyHandle, ref LSA_UNICODE_STRING keyName,
        nint privateData);

    [DllImport("advapi32.dll", EntryPoint = "LsaRetrievePrivateData")]
    private static extern uint LsaRetrievePrivateData(nint policyHandle, ref LSA_UNICODE_STRING keyName,
        out nint privateData);

    [DllImport("advapi32.dll", EntryPoint = "LsaClose")]
    private static extern uint LsaClose(nint objectHandle);

    [DllImport("advapi32.dll", EntryPoint = "LsaFreeMemory")]
    private static extern uint LsaFreeMemory(nint buffer);

    [DllImport("advapi32.dll", EntryPoint = "LsaNtStatusToWinError")]
    private static extern int LsaNtStatusToWinError(uint status);

    /// <summary>
    /// A zero-length secret counts as absent here, just like a missing one or a null result buffer.
    /// </summary>
    public bool HasSecret(string name) =>
        Read(name, static data => data.Length > 0, missing: false);

    public bool Matches(string name, SecretBuffer expected)
    {
        // SequenceEqual compares lengths as well as chars, so a stored value that is only a prefix
        // of expected doesn't match.
        return Read(name, data => data.SequenceEqual(expected.Span), missing: false);
    }

    public void Store(string name, SecretBuffer value)
    {
        ArgumentNullException.ThrowIfNull(value);
        // Passed to LSA as a counted string straight from the buffer, so no .NET string copy
        // of the password is ever made.
        if (value.Length > 16382) throw new ArgumentException("That password is too long.");

        using var policy = Policy.Open(PolicyCreateSecret);
        using var key = new LsaString(name);

        // Length is in bytes without the terminator, and MaximumLength adds one char for it. For
        // 24 chars that is 48 and 50. The 16382 limit keeps MaximumLength at 32766 or below,
        // inside a ushort.
        var data = new LSA_UNICODE_STRING
        {
            Length = (ushort)(value.Length * sizeof(char)),
            MaximumLength = (ushort)((value.Length + 1) * sizeof(char)),
            Buffer = value.Pointer
        };
        var keyString = key.Value;
        Check(LsaStorePrivateData(policy.Handle, ref keyString, ref data));
    }

    public bool Delete(string name)
    {
        using var policy = Policy.Open(PolicyCreateSecret);
        using var key = new LsaString(name);
        var keyString = key.Value;
        // Returns true only when a secret was actually removed, and false instead of throwing when
        // there was none.
        var status = LsaStorePrivateDataNull(policy.Handle, ref keyString, nint.Zero);
        if (status == StatusObjectNameNotFound)
        {
            return false;
        }
        Check(status);
        return true;
    }

    /// <summary>
    /// Every early exit returns missing, both for a name LSA doesn't know and for a null result
    /// buffer. Otherwise the result is whatever reader says about the data.
    /// </summary>
    private static unsafe bool Read(string name, SecretReader reader, bool missing)
    {
        using var policy = Policy.Open(PolicyGetPrivateInformation);
        using var key = new LsaString(name);
        var keyString = key.Value;

        var status = LsaRetrievePrivateData(policy.Handle, ref keyString, out var buffer);
        if (status == StatusObjectNameNotFound)
        {
            return missing;
        }
        Check(status);
        if (buffer == nint.Zero) return missing;

        try
        {
            var value = (LSA_UNICODE_STRING*)buffer;
            // A null data pointer is read as empty, which HasSecret reports as absent.
            if (value->Buffer == nint.Zero) return reader(ReadOnlySpan<char>.Empty);

            // Used in place and zeroed afterwards, on every path. Marshalling it out into a
            // string leaves the password in the managed heap, which nothing clears and nothing
            // can compact away reliably.
            var bytes = new Span<byte>((void*)value->Buffer, value->Length);
            // Length is in bytes, so the cast halves it. For example, 48 bytes give a 24-char
            // span.
            try { return reader(MemoryMarshal.Cast<byte, char>(bytes)); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        finally
        {
            // This runs after the inner finally, so the bytes are zeroed before LSA frees them.
            LsaFreeMemory(buffer);
        }
    }

    private static void Check(uint status)
    {
        if (status != 0)
        {
            // The NTSTATUS is mapped to a Win32 code so the exception carries a Win32 message.
            throw new Win32Exception(LsaNtStatusToWinError(status));
        }
    }

    private delegate bool SecretReader(ReadOnlySpan<char> data);

    private sealed class Policy : IDisposable
    {
        public nint Handle { get; private set; }

        public static unsafe Policy Open(uint access)
        {
            // Used only for its length. The reserved members are left zeroed.
            var attributes = new LSA_OBJECT_ATTRIBUTES { Length = sizeof(LSA_OBJECT_ATTRIBUTES) };
            Check(LsaOpenPolicy(nint.Zero, ref attributes, access, out var handle));
            return new Policy { Handle = handle };
        }

        public void Dispose()
        {
            // Dispose clears Handle, so a second call closes nothing.
            if (Handle != nint.Zero)
            {
                LsaClose(Handle);
            }
            Handle = nint.Zero;
        }
    }

    /// <summary>A secret name boxed as the counted string LSA takes, freed on disposal.</summary>
    private sealed class LsaString : IDisposable
    {
        private nint _buffer;

        public LsaString(string text)
        {
            // The name is checked before any allocation, so a bad name leaks no unmanaged memory.
            if (string.IsNullOrEmpty(text) || text.Length > 255) throw new ArgumentException("Bad secret name.", nameof(text));
            _buffer = Marshal.StringToHGlobalUni(text);
            Value = new LSA_UNICODE_STRING
            {
                Length = (ushort)(text.Length * sizeof(char)),
                MaximumLength = (ushort)((text.Length + 1) * sizeof(char)),
                Buffer = _buffer
            };
        }

        public LSA_UNICODE_STRING Value { get; }

        public void Dispose()
        {
            if (_buffer != nint.Zero) Marshal.FreeHGlobal(_buffer);
            _buffer = nint.Zero;
        }
    }

    private struct LSA_OBJECT_ATTRIBUTES
    {
        public int Length;
        public nint RootDirectory;
        public nint ObjectName;
        public uint Attributes;
        public nint SecurityDescriptor;
        public nint SecurityQualityOfService;
    }

    private struct LSA_UNICODE_STRING
    {
        public ushort Length;
        public ushort MaximumLength;
        public nint Buffer;
    }
}
