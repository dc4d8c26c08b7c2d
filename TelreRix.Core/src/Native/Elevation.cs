using System.Security.Principal;

namespace TelreRix.Core.Native;

/// <summary>Whether this process may change the settings under HKEY_LOCAL_MACHINE and LSA.</summary>
public static class Elevation
{
    public static bool IsElevated()
    {
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }
}
