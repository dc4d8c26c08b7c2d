/*
 * Reads this PC's local user accounts through the NetUser functions in netapi32. Get fetches one
 * account at level 24 and makes a LocalAccount of it; All lists the normal accounts' names at
 * level 0, page by page, and then calls Get for each name, so every account costs a second call.
 * An unknown name gives null, any other failure throws a Win32Exception, and each buffer the API
 * hands back is freed with NetApiBufferFree.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using TelreRix.Core;

namespace TelreRix.Core.Native;

/// <summary>
/// The accounts in this PC's own account database (NetUser*). Level 24 of NetUserGetInfo holds
/// exactly what <see cref="LocalAccount"/> keeps: the linked Microsoft account, if any.
/// </summary>
public sealed class WindowsLocalAccounts : ILocalAccounts
{
    private const int NerrSuccess = 0;
    private const int ErrorMoreData = 234;
    private const int NerrUserNotFound = 2221;
    private const uint FilterNormalAccount = 0x2;
    /// <summary>
    /// The largest length asks NetUserEnum to return as much as it will in one buffer; the
    /// ERROR_MORE_DATA loop still covers a list that needs several calls.
    /// </summary>
    private const uint MaxPreferredLength = uint.MaxValue;

    [DllImport("netapi32.dll", EntryPoint = "NetUserGetInfo", CharSet = CharSet.Unicode)]
    private static extern int NetUserGetInfo(string? serverName, string userName, int level, out nint buffer);

    [DllImport("netapi32.dll", EntryPoint = "NetUserEnum", CharSet = CharSet.Unicode)]
    private static extern int NetUserEnum(string? serverName, int level, uint filter, out nint buffer,
        uint preferredMaxLength, out int entriesRead, out int totalEntries, ref uint resumeHandle);

    [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(nint buffer);

    public LocalAccount? Get(string samName)
    {
        // A null server name means this PC.
        var status = NetUserGetInfo(null, samName, 24, out var buffer);
        if (status == NerrUserNotFound) return null;
        if (status != NerrSuccess) throw new Win32Exception(status);
        try
        {
            var info = Marshal.PtrToStructure<USER_INFO_24>(buffer);
            // The LocalAccount keeps samName as the caller typed it, not the database's spelling;
            // a null provider or principal pointer becomes an empty string.
            return new LocalAccount(samName, info.InternetIdentity,
                Marshal.PtrToStringUni(info.InternetPrincipalName) ?? string.Empty,
                Marshal.PtrToStringUni(info.InternetProviderName) ?? string.Empty);
        }
        finally
        {
            NetApiBufferFree(buffer);
        }
    }

    /// <summary>Normal accounts only, in the order the database lists them.</summary>
    public IEnumerable<LocalAccount> All()
    {
        var names = new List<string>();
        // The resume handle starts at 0 and carries the position from one NetUserEnum call to the
        // next.
        uint resume = 0;
        int status;
        do
        {
            status = NetUserEnum(null, 0, FilterNormalAccount, out var buffer, MaxPreferredLength,
                out var read, out _, ref resume);
            // ERROR_MORE_DATA still delivers a filled buffer, which is read before the loop asks
            // again.
            if (status != NerrSuccess && status != ErrorMoreData) throw new Win32Exception(status);
            try
            {
                // USER_INFO_0 is a single string pointer.
                for (var i = 0; i < read; i++)
                {
                    // Entry i lies i pointers into the buffer: with 8-byte pointers, the third
                    // name's pointer is at byte 16.
                    names.Add(Marshal.PtrToStringUni(Marshal.ReadIntPtr(buffer, i * nint.Size))!);
                }
            }
            finally
            {
                // The names were copied into managed strings above, so the buffer can be freed
                // before the next page is asked for.
                if (buffer != nint.Zero) NetApiBufferFree(buffer);
            }
        } while (status == ErrorMoreData);

        // An account deleted between the two calls is left out.
        return names.Select(Get).OfType<LocalAccount>().ToList();
    }

    /// <summary>
    /// Field order and sizes follow the native USER_INFO_24; the string pointers point into the
    /// API's buffer and are only valid until it is freed.
    /// </summary>
    private struct USER_INFO_24
    {
        /// <summary>
        /// Native BOOL is four bytes, hence the explicit marshalling.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool InternetIdentity;
        public uint Flags;
        public nint InternetProviderName;
        public nint InternetPrincipalName;
        public nint UserSid;
    }
}
