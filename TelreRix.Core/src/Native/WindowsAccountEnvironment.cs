using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;
using TelreRix.Core;

namespace TelreRix.Core.Native;

/// <summary>
/// This PC, the user signed in to its session, and the domain it may have joined.
/// </summary>
public sealed class WindowsAccountEnvironment : IAccountEnvironment
{
    private const int WtsUserName = 5;
    private const int WtsDomainName = 7;
    private const int WtsCurrentSession = -1;
    private const int NetSetupDomainName = 3;

    [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationW", CharSet = CharSet.Unicode)]
    private static extern bool WTSQuerySessionInformation(nint server, int sessionId, int infoClass,
        out nint buffer, out int bytesReturned);

    [DllImport("wtsapi32.dll", EntryPoint = "WTSFreeMemory")]
    private static extern void WTSFreeMemory(nint memory);

    [DllImport("netapi32.dll", EntryPoint = "NetGetJoinInformation", CharSet = CharSet.Unicode)]
    private static extern int NetGetJoinInformation(string? server, out nint nameBuffer, out int status);

    [DllImport("netapi32.dll", EntryPoint = "NetApiBufferFree")]
    private static extern int NetApiBufferFree(nint buffer);

    public string MachineName => Environment.MachineName;

    public bool IsDomainJoined
    {
        get
        {
            var error = NetGetJoinInformation(null, out var name, out var status);
            if (name != nint.Zero) NetApiBufferFree(name);
            if (error != 0) throw new Win32Exception(error);
            return status == NetSetupDomainName;
        }
    }

    /// <summary>
    /// Asks the session rather than this process's token: run as administrator, the token may
    /// belong to another account than the one signed in. Null when the session can't say.
    /// </summary>
    public (string Sam, string Domain)? SessionUser()
    {
        var sam = SessionText(WtsUserName);
        return string.IsNullOrEmpty(sam) ? null : (sam, SessionText(WtsDomainName) ?? string.Empty);
    }

    /// <summary>The name goes to the directory and back through its SID, so the answer is spelled its way.</summary>
    public (string Sam, string Domain)? LookupDomainAccount(string name)
    {
        try
        {
            var sid = new NTAccount(name).Translate(typeof(SecurityIdentifier));
            var account = sid.Translate(typeof(NTAccount)).Value;
            var slash = account.IndexOf('\\');
            return slash < 0 ? (account, string.Empty) : (account[(slash + 1)..], account[..slash]);
        }
        catch (SystemException)
        {
            // IdentityNotMappedException among them: the directory doesn't know the name, or
            // can't be asked.
            return null;
        }
    }

    private static string? SessionText(int infoClass)
    {
        if (!WTSQuerySessionInformation(nint.Zero, WtsCurrentSession, infoClass, out var buffer, out _))
        {
            return null;
        }
        try { return Marshal.PtrToStringUni(buffer); }
        finally { WTSFreeMemory(buffer); }
    }
}
