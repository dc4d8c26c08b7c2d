/*
 * Builds the program at startup: MainViewModel gets the Windows registry, LSA secret store, logon
 * checker, local-account database, restarter and an elevation flag, then the main window is shown.
 */
using System.Windows;
using TelreRix.Core;
using TelreRix.Core.Native;
using TelreRix.ViewModels;

namespace TelreRix.App;

/// <summary>The start: hands MainViewModel the real Windows classes and shows the main window.</summary>
public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // One environment serves both the machine name given to AutoLogonService and the session
        // and directory lookups in AccountResolver.
        var environment = new WindowsAccountEnvironment();
        var model = new MainViewModel(
            new AutoLogonService(new WindowsRegistry(), new LsaSecretStore(), new WindowsLogonChecker(),
                AutoLogonLocations.Windows, environment.MachineName),
            new AccountResolver(new WindowsLocalAccounts(), environment),
            new WindowsRestarter(),
            Elevation.IsElevated());
        MainWindow = new MainWindow(model);
        MainWindow.Show();
    }
}
