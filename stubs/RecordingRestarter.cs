// Stands in for Windows: restarting the PC, which here is only recorded.
using TelreRix.ViewModels;

namespace TelreRix.Stubs;

public sealed class RecordingRestarter : IRestarter
{
    public int Restarts { get; private set; }

    public void RestartNow() => Restarts++;
}
