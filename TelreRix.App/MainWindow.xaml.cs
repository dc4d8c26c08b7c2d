/*
 * Window code-behind that sends each button straight to MainViewModel and starts the model once
 * the window has loaded. The password is read from the PasswordBox as a SecureString at the moment
 * of the click and is never bound as text. The model can ask for the password box to be focused
 * again through FocusPasswordRequested.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using TelreRix.Core;
using TelreRix.ViewModels;

namespace TelreRix.App;

public partial class MainWindow : Window
{
    private readonly MainViewModel _model;

    public MainWindow(MainViewModel model)
    {
        InitializeComponent();
        _model = model;
        DataContext = model;
        // Subscribed before Loaded, so a focus request works from the model's very first run.
        model.FocusPasswordRequested += () => PasswordBox.Focus();
        Loaded += async (_, _) => await model.StartAsync();
    }

    private async void TurnOn_Click(object sender, RoutedEventArgs e) => await _model.TurnOnAsync(PasswordBox.SecurePassword);

    private async void TurnOff_Click(object sender, RoutedEventArgs e) => await _model.TurnOffAsync();

    /// <summary>
    /// The yes answer to the Hello question: the same turn-on, with the password read again from
    /// the box.
    /// </summary>
    private async void HelloOff_Click(object sender, RoutedEventArgs e) =>
        await _model.TurnOnAsync(PasswordBox.SecurePassword, switchOffHelloOnly: true);

    private void CancelHello_Click(object sender, RoutedEventArgs e) => _model.CancelHelloQuestion();

    private void RestartNow_Click(object sender, RoutedEventArgs e) => _model.RestartNow();

    private void Later_Click(object sender, RoutedEventArgs e) => _model.Later();

    private async void HelloBackOn_Click(object sender, RoutedEventArgs e) => await _model.AnswerHelloBackAsync(true);

    private async void HelloBackOff_Click(object sender, RoutedEventArgs e) => await _model.AnswerHelloBackAsync(false);

    private async void SelfTest_Click(object sender, RoutedEventArgs e)
    {
        // Runs on a thread-pool thread so the window stays responsive; the warning icon marks a
        // report that did not pass.
        var report = await Task.Run(() => SelfTest.Run());
        MessageBox.Show(this, report.Text, "Self-test", MessageBoxButton.OK,
            report.Passed ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void Website_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute lets the shell open the link in the default browser; disposing the
        // returned Process only releases the handle and leaves the browser running.
        using var browser = Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marks the event handled so the hyperlink does no navigation of its own.
        e.Handled = true;
    }
}
