/*
 * View model for a screen that turns automatic Windows sign-in on or off for one account and shows
 * its current state. StartAsync puts the current user in the account box and reads the status;
 * TurnOnAsync and TurnOffAsync run the service on worker threads and choose the next Panel from
 * the outcome. Two follow-up questions are possible: after a NeedsHelloOff result the found
 * account is held in _pendingAccount until TurnOnAsync is called again with switchOffHelloOnly or
 * the question is cancelled, and a turn off may lead to the HelloBack panel answered by
 * AnswerHelloBackAsync. Every change is announced through Set and Raise, and each computed
 * property is raised by hand when its source changes.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security;
using System.Threading.Tasks;
using TelreRix.Core;

namespace TelreRix.ViewModels;

/// <summary>
/// Picks which of four views is shown; the Panel property turns it into the four Show flags the
/// form binds to.
/// </summary>
public enum Panel { Form, HelloQuestion, Done, HelloBack }

/// <summary>Asks Windows to start again.</summary>
public interface IRestarter
{
    void RestartNow();
}

public sealed class MainViewModel : INotifyPropertyChanged
{
    private readonly AutoLogonService _service;
    private readonly AccountResolver _accounts;
    private readonly IRestarter _restarter;
    /// <summary>
    /// Fixed at construction; it gates CanAct and whether RefreshAsync reads the status at all.
    /// </summary>
    private readonly bool _isElevated;

    public const string WebsiteUrl = "https://www.toolmaker.example/software/windows-auto-login-tool";

    /// <summary>
    /// Null until a status has been read, and set back to null by RefreshAsync when not elevated;
    /// the status texts and CanTurnOff treat null as nothing to show or undo.
    /// </summary>
    private AutoLogonStatus? _status;
    /// <summary>
    /// Cleared on a Done result and on cancel, and reused by TurnOnAsync only when
    /// switchOffHelloOnly is true.
    /// </summary>
    private AccountInfo? _pendingAccount; // the account named before the Hello question
    private string _accountText = string.Empty;
    private string _accountHint = string.Empty;
    private string _error = string.Empty;
    private string _errorHint = string.Empty;
    private string _doneText = string.Empty;
    private Panel _panel = Panel.Form;
    private bool _busy;

    public MainViewModel(AutoLogonService service, AccountResolver accounts, IRestarter restarter, bool isElevated)
    {
        _service = service;
        _accounts = accounts;
        _restarter = restarter;
        _isElevated = isElevated;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Asked by the form to send the cursor to the password box.</summary>
    public event Action? FocusPasswordRequested;

    // ---- What the screen shows ----

    public bool IsElevated => _isElevated;
    public bool IsNotElevated => !_isElevated;

    public string AccountText
    {
        get => _accountText;
        // The hint lookup starts only when the text really changed, since Set returns false for an
        // equal string.
        set { if (Set(ref _accountText, value)) UpdateAccountHint(); }
    }

    public string AccountHint
    {
        get => _accountHint;
        private set => Set(ref _accountHint, value);
    }

    /// <summary>What Windows said when it wouldn't do what we asked. Empty when all is well.</summary>
    public string Error
    {
        get => _error;
        // HasError is computed from Error, so it is raised here alongside it; ErrorHint below does
        // the same for HasErrorHint.
        private set { if (Set(ref _error, value)) Raise(nameof(HasError)); }
    }

    public string ErrorHint
    {
        get => _errorHint;
        private set { if (Set(ref _errorHint, value)) Raise(nameof(HasErrorHint)); }
    }

    public bool HasError => Error.Length > 0;

    public bool HasErrorHint => ErrorHint.Length > 0;

    public Panel Panel
    {
        get => _panel;
        private set
        {
            // The Show flags are computed, so they are raised only on a real change of panel.
            if (!Set(ref _panel, value))
                return;
            Raise(nameof(ShowForm));
            Raise(nameof(ShowHelloQuestion));
            Raise(nameof(ShowDone));
            Raise(nameof(ShowHelloBack));
        }
    }

    public bool ShowForm => Panel == Panel.Form;
    public bool ShowHelloQuestion => Panel == Panel.HelloQuestion;
    public bool ShowDone => Panel == Panel.Done;
    public bool ShowHelloBack => Panel == Panel.HelloBack;

    public string DoneText
    {
        get => _doneText;
        private set => Set(ref _doneText, value);
    }

    /// <summary>True while a turn on / turn off is running.</summary>
    public bool IsBusy
    {
        get => _busy;
        // CanAct and CanTurnOff both read IsBusy, so buttons bound to them are re-evaluated each
        // time it flips.
        private set { if (Set(ref _busy, value)) { Raise(nameof(CanAct)); Raise(nameof(CanTurnOff)); } }
    }

    public bool CanAct => _isElevated && !IsBusy;

    /// <summary>
    /// True while anything is left to undo, for example when AutoAdminLogon is set but IsOn is
    /// false and no password is stored.
    /// </summary>
    public bool CanTurnOff => CanAct && _status is { } s && (s.IsOn || s.AutoAdminLogon || s.Password != PasswordStorage.None);

    // ---- The current state, for the status card ----

    public bool IsOn => _status?.IsOn == true;

    public string StatusTitle => _status is null
        ? "Checking automatic sign-in..."
        : _status.IsOn ? $"Automatic sign-in is on for {_accounts.Describe(_status.UserName, _status.DomainName)}"
        : "Automatic sign-in is off";

    public string StatusDetail
    {
        get
        {
            if (_status is null) return string.Empty;
            if (_status.IsOn)
                return _status.Password == PasswordStorage.Plaintext
                    ? "Its password is saved in plain text, where any app can read it. Turn it on again here to save it encrypted."
                    : "Windows signs in to this account by itself when the PC starts. The password is saved encrypted.";
            // Checked only once IsOn is false, so an account that is on never gets this text.
            if (_status.IsHalfSetUp)
                return "It was switched on, but no password is saved, so Windows can't use it.";
            return "Windows asks for a password or PIN when the PC starts.";
        }
    }

    public string StatusNote
    {
        get
        {
            if (_status is null) return string.Empty;
            var notes = new List<string>();
            // Each note is added on its own; with none, the join gives an empty string and
            // HasStatusNote is false.
            if (_status.SignInMessageSet)
                notes.Add("This PC shows a sign-in message first, so Windows will stop on it before signing in.");
            if (_status.IsOn && _status.HelloOnlyOn)
                notes.Add("Windows Hello only sign-in is on, which stops automatic sign-in for Microsoft accounts.");
            return string.Join(" ", notes);
        }
    }

    public bool HasStatusNote => StatusNote.Length > 0;

    /// <summary>
    /// Chooses between two icon glyph strings by IsOn alone.
    /// </summary>
    public string StatusGlyph => IsOn ? "\uE73E" : "\uE72E";

    public string AppVersion
    {
        get
        {
            var version = typeof(MainViewModel).Assembly.GetName().Version ?? new Version(1, 0, 0);
            return $"Version {version.Major}.{version.Minor}.{version.Build}";
        }
    }

    // ---- Actions ----

    public async Task StartAsync()
    {
        // The box is filled only when empty, so text already typed is kept; filling it also starts
        // the hint lookup.
        var current = (await Task.Run(_accounts.CurrentUser)).Account;
        if (current is not null && string.IsNullOrEmpty(AccountText))
            AccountText = current.TypedName;
        await RefreshAsync();
    }

    public async Task RefreshAsync()
    {
        if (!_isElevated)
        {
            _status = null;
            RaiseStatus();
            return;
        }

        // Read on a worker thread; the status properties are raised only after the await returns.
        _status = await Task.Run(_service.ReadStatus);
        RaiseStatus();
    }

    public async Task TurnOnAsync(SecureString password, bool switchOffHelloOnly = false)
    {
        // Returns silently, with no error shown, when not elevated or another action is running.
        if (!CanAct) return;
        ClearError();
        // Set before the lookup, so a second turn on or a turn off can't start while it runs; the
        // finally below clears it on every path, a failed or throwing lookup included.
        IsBusy = true;
        try
        {
            // When answering the Hello question, reuse the account already found; otherwise look up what was typed.
            var lookup = switchOffHelloOnly && _pendingAccount is not null
                ? AccountLookup.Found(_pendingAccount)
                : await Task.Run(() => _accounts.Find(AccountText));
            // A specific problem from the lookup is preferred over the generic message; this
            // return exits through finally, so RefreshAsync is skipped.
            if (lookup.Account is null)
            {
                Error = lookup.Problem ?? "We couldn't find that account on this PC. Check the spelling.";
                return;
            }

            // The buffer is disposed when the try block ends, on success and on a thrown exception
            // alike.
            using var secret = SecretBuffer.FromSecureString(password);
            var result = await Task.Run(() => _service.TurnOn(lookup.Account, secret, switchOffHelloOnly));

            switch (result.Outcome)
            {
                case TurnOnOutcome.Done:
                    _pendingAccount = null;
                    DoneText = $"Done. Windows will sign in to {lookup.Account.DisplayName} by itself the next time this PC starts.";
                    Panel = Panel.Done;
                    break;
                case TurnOnOutcome.NeedsHelloOff:
                    // A later TurnOnAsync call with switchOffHelloOnly true uses this account
                    // instead of looking up the box again.
                    _pendingAccount = lookup.Account;
                    Panel = Panel.HelloQuestion;
                    break;
                default:
                    Error = result.Message(lookup.Account);
                    // The extra hint is shown only for a wrong password on a Microsoft account.
                    if (result.Check.Outcome == LogonOutcome.WrongPassword && lookup.Account.Kind == AccountKind.Microsoft)
                        ErrorHint = "For a Microsoft account, that's the password you use at account.microsoft.com.";
                    // The password box is asked for focus only when the password itself was the
                    // problem.
                    if (result.Outcome is TurnOnOutcome.PasswordRejected or TurnOnOutcome.EmptyPassword)
                        FocusPasswordRequested?.Invoke();
                    break;
            }
        }
        catch (Exception ex)
        {
            // Any exception becomes the Error text and leaves the panel as it was.
            Error = $"Windows didn't accept the change: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }

        // Runs after every attempt that got past the guard and the lookup, whatever the outcome.
        await RefreshAsync();
    }

    public async Task TurnOffAsync()
    {
        if (!CanAct) return;
        ClearError();
        IsBusy = true;
        try
        {
            var result = await Task.Run(_service.TurnOff);
            // The service decides whether to offer turning Hello only sign-in back on.
            Panel = result.OfferHelloOnlyBack ? Panel.HelloBack : Panel.Form;
        }
        catch (Exception ex)
        {
            Error = $"Windows didn't accept the change: {ex.Message}";
        }
        finally
        {
            IsBusy = false;
        }

        await RefreshAsync();
    }

    public void CancelHelloQuestion()
    {
        // Dropping the account makes a later turn on look up the box again.
        _pendingAccount = null;
        Panel = Panel.Form;
    }

    public async Task AnswerHelloBackAsync(bool turnBackOn)
    {
        try
        {
            await Task.Run(() =>
            {
                if (turnBackOn) _service.TurnHelloOnlyBackOn();
                else _service.KeepHelloOnlyOff();
            });
        }
        catch (Exception ex)
        {
            // The error stays shown after the panel returns to the form below.
            Error = $"Windows didn't accept the change: {ex.Message}";
        }

        Panel = Panel.Form;
        await RefreshAsync();
    }

    /// <summary>
    /// Returns to the form without changing any setting.
    /// </summary>
    public void Later() => Panel = Panel.Form;

    public void RestartNow()
    {
        try
        {
            _restarter.RestartNow();
        }
        catch (Exception ex)
        {
            // A failed restart goes back to the form with the reason shown.
            Error = $"Windows didn't restart: {ex.Message}";
            Panel = Panel.Form;
        }
    }

    // ---- The account box, as people type ----

    private async void UpdateAccountHint()
    {
        // Any old error is cleared as soon as the box changes.
        ClearError();
        var typed = AccountText;
        // Debounce: if more was typed during the 250 ms wait, this call quits and the newer call
        // does the lookup; typing "a" then "ab" inside 250 ms leaves only the "ab" lookup.
        await Task.Delay(250);
        if (typed != AccountText) return;
        try
        {
            // Run off the UI thread, since finding an account may be slow.
            var result = await Task.Run(() => _accounts.Find(typed));
            // Only show it if the box still holds what we looked up.
            if (typed == AccountText)
                AccountHint = result.Account?.KindDescription ?? string.Empty;
        }
        catch
        {
            // Any lookup failure just blanks the hint; as the method is async void, this keeps the
            // exception from escaping to the caller's context.
            AccountHint = string.Empty;
        }
    }

    private void ClearError()
    {
        Error = string.Empty;
        ErrorHint = string.Empty;
    }

    private void RaiseStatus()
    {
        // Lists every property computed from _status; a new one must be added here or the screen
        // won't update it.
        Raise(nameof(IsOn));
        Raise(nameof(StatusTitle));
        Raise(nameof(StatusDetail));
        Raise(nameof(StatusNote));
        Raise(nameof(HasStatusNote));
        Raise(nameof(StatusGlyph));
        Raise(nameof(CanTurnOff));
    }

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Default equality decides; on equal values nothing is raised and false lets callers skip
        // follow-up work.
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        // CallerMemberName supplies the calling property's name, so setters need not pass it.
        Raise(name);
        return true;
    }

    /// <summary>
    /// Handlers are read once per call; with no subscribers nothing happens.
    /// </summary>
    private void Raise(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
