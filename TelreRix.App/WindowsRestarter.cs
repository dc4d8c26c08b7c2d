/*
 * Runs shutdown.exe /r /t 0, a restart with no delay, without a console window and without waiting
 * for it.
 */
using System.Diagnostics;
using TelreRix.ViewModels;

namespace TelreRix.App;

/// <summary>Restarts Windows at once.</summary>
public sealed class WindowsRestarter : IRestarter
{
    public void RestartNow()
    {
        using var shutdown = Process.Start(new ProcessStartInfo("shutdown.exe", "/r /t 0")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
        });
    }
}
