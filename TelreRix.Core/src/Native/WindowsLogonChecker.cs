using System.Runtime.InteropServices;
using TelreRix.Core;

namespace TelreRix.Core.Native;

/// <summary>
/// Checks a password the way automatic sign-in will use it: an interactive logon through
/// LogonUser. The token is closed at once; nobody is signed in.
/// </summary>
public sealed class WindowsLogonChecker : ILogonChecker
{
    private const int Logon32LogonInteractive = 2;
    private const int Logon32ProviderDefault = 0;

    /// <summary>The password goes in as the buffer's own <c>char*</c>, never as a string.</summary>
    [DllImport("advapi32.dll", EntryPoint = "LogonUserW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool LogonUser(string userName, string domain, nint password,
        int logonType, int logonProvider, out nint token);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle")]
    private static extern bool CloseHandle(nint handle);

    public LogonCheck Check(string userName, string domain, SecretBuffer password)
    {
        ArgumentNullException.ThrowIfNull(password);
        if (!LogonUser(userName, domain, password.Pointer, Logon32LogonInteractive, Logon32ProviderDefault,
                out var token))
        {
            return LogonCheck.FromWin32Error(Marshal.GetLastWin32Error());
        }
        CloseHandle(token);
        return LogonCheck.Ok;
    }
}
