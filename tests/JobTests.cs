using System.Net;
using System.Security;
using TelreRix.Core;
using TelreRix.Stubs;
using TelreRix.ViewModels;

namespace TelreRix.Tests;

/// <summary>One test a job, through MainViewModel built as the program builds it, on the stand-ins.</summary>
public sealed class JobTests
{
    private const string Pc = "PC1";
    /// <summary>
    /// The real Windows locations, but every write lands in the MemoryRegistry and
    /// MemorySecretStore.
    /// </summary>
    private static readonly AutoLogonLocations Where = AutoLogonLocations.Windows;

    private readonly MemoryRegistry _registry = new();
    private readonly MemorySecretStore _secrets = new();
    private readonly KnownAccountsChecker _checker = new();
    private readonly ListLocalAccounts _locals = new();
    /// <summary>
    /// The session user is what StartAsync puts into AccountText.
    /// </summary>
    private readonly FixedAccountEnvironment _environment = new(Pc) { Session = ("alice", Pc) };
    private readonly RecordingRestarter _restarter = new();

    public JobTests()
    {
        _locals.Accounts.Add(new LocalAccount("alice", false, "", ""));
        // The second account is linked to a Microsoft account, so it can be typed as its email.
        _locals.Accounts.Add(new LocalAccount("bob", true, "bob@example.org", "MicrosoftAccount"));
        _checker.Add("alice", Pc, "alice-pw");
        _checker.Add("bob", Pc, "bob-pw");
    }

    private MainViewModel Model(bool elevated = true) => new(
        new AutoLogonService(_registry, _secrets, _checker, Where, _environment.MachineName),
        new AccountResolver(_locals, _environment), _restarter, elevated);

    /// <summary>
    /// Turns plain text into the SecureString that PasswordBox.SecurePassword would hand over.
    /// </summary>
    private static SecureString Password(string text) => new NetworkCredential(string.Empty, text).SecurePassword;

    private string? Winlogon(string name) => _registry.GetString(Where.WinlogonKey, name);

    private int? HelloOnly => _registry.GetDword(Where.PasswordLessKey, AutoLogonLocations.PasswordLessValue);

    private bool SecretIs(string text)
    {
        // The comparison buffer is disposed as soon as Matches has answered.
        using var buffer = SecretBuffer.FromChars(text);
        return _secrets.Matches(Where.SecretName, buffer);
    }

    [Fact]
    public async Task Open_fills_in_the_session_user_and_the_status_card_only_when_elevated()
    {
        // A turned-on setup for the linked account with a plain-text DefaultPassword and a legal
        // notice, which the status card should show as the email, a plain-text warning and a
        // sign-in message note.
        _registry.SetString(Where.WinlogonKey, AutoLogonService.AutoAdminLogon, "1");
        _registry.SetString(Where.WinlogonKey, AutoLogonService.DefaultUserName, "bob");
        _registry.SetString(Where.WinlogonKey, AutoLogonService.DefaultDomainName, Pc);
        _registry.SetString(Where.WinlogonKey, AutoLogonService.DefaultPassword, "plain");
        _registry.SetString(Where.PolicySystemKey, AutoLogonService.LegalNoticeText, "Authorised use only");

        var model = Model();
        await model.StartAsync();

        Assert.Equal("alice", model.AccountText);
        Assert.Equal("Automatic sign-in is on for bob@example.org", model.StatusTitle);
        Assert.StartsWith("Its password is saved in plain text", model.StatusDetail);
        Assert.Contains("sign-in message", model.StatusNote);
        Assert.True(model.CanTurnOff);

        // Without elevation StartAsync still fills in the session user, but the status stays at
        // its placeholder and no action is enabled.
        var notElevated = Model(elevated: false);
        await notElevated.StartAsync();
        Assert.Equal("alice", notElevated.AccountText);
        Assert.Equal("Checking automatic sign-in...", notElevated.StatusTitle);
        Assert.False(notElevated.CanAct);
        Assert.False(notElevated.CanTurnOff);
    }

    [Theory]
    [InlineData("alice", "Local account on PC1")]
    [InlineData("bob@example.org", "Microsoft account")]
    [InlineData(@"corp\carol", "Domain account on CORP")]
    public async Task Typing_an_account_shows_its_kind(string typed, string hint)
    {
        _environment.IsDomainJoined = true;
        _environment.Directory.Add(("carol", "CORP"));
        var model = Model();

        model.AccountText = typed;
        // The hint arrives asynchronously, so this polls every 50 ms, giving up after 100 tries (5
        // seconds).
        for (var i = 0; i < 100 && model.AccountHint.Length == 0; i++) await Task.Delay(50);

        Assert.Equal(hint, model.AccountHint);
    }

    [Fact]
    public async Task Turn_on_checks_the_password_then_saves_it_encrypted_with_the_names()
    {
        // A leftover plain-text password and logon count, both expected to be gone after turning
        // on.
        _registry.SetString(Where.WinlogonKey, AutoLogonService.DefaultPassword, "plain");
        _registry.SetString(Where.WinlogonKey, AutoLogonService.AutoLogonCount, "3");
        var model = Model();
        model.AccountText = "alice";

        await model.TurnOnAsync(Password("alice-pw"));

        // The password is checked once, before anything is written.
        Assert.Equal(1, _checker.Checks);
        Assert.True(SecretIs("alice-pw"));
        Assert.Equal("alice", Winlogon(AutoLogonService.DefaultUserName));
        Assert.Equal(Pc, Winlogon(AutoLogonService.DefaultDomainName));
        Assert.Equal("1", Winlogon(AutoLogonService.AutoAdminLogon));
        Assert.Null(Winlogon(AutoLogonService.DefaultPassword));
        Assert.Null(Winlogon(AutoLogonService.AutoLogonCount));
        Assert.True(model.ShowDone);
        Assert.Contains("alice", model.DoneText);
        Assert.True(model.IsOn);
    }

    [Fact]
    public async Task A_wrong_password_is_sent_once_and_nothing_is_written()
    {
        var model = Model();
        var focused = 0;
        model.FocusPasswordRequested += () => focused++;
        model.AccountText = "bob@example.org";

        await model.TurnOnAsync(Password("wrong"));

        // A Microsoft account has two sign-in forms; sending the same wrong password to the
        // second one would only count toward locking the account.
        Assert.Equal(1, _checker.Checks);
        // The wrong password keeps the form up, requests focus on the password box once and writes
        // neither the flag nor the secret.
        Assert.Equal(Messages.WrongPassword, model.Error);
        Assert.Equal(Messages.MicrosoftAccountPasswordHint, model.ErrorHint);
        Assert.Equal(1, focused);
        Assert.True(model.ShowForm);
        Assert.Null(Winlogon(AutoLogonService.AutoAdminLogon));
        Assert.False(_secrets.HasSecret(Where.SecretName));
    }

    [Fact]
    public async Task An_empty_password_and_a_work_account_are_refused()
    {
        var model = Model();
        model.AccountText = "alice";
        // An empty SecureString is refused before any check; an AzureAD name is refused with the
        // Entra message.
        await model.TurnOnAsync(new SecureString());
        Assert.Equal(Messages.EmptyPassword, model.Error);

        model.AccountText = @"AzureAD\dana";
        await model.TurnOnAsync(Password("dana-pw"));
        Assert.Equal(AccountResolver.EntraMessage, model.Error);

        // Neither refusal reaches the logon checker.
        Assert.Equal(0, _checker.Checks);
        Assert.Null(Winlogon(AutoLogonService.AutoAdminLogon));
    }

    [Fact]
    public async Task Hello_only_is_asked_about_first_and_switched_off_only_on_yes()
    {
        // PasswordLess is seeded with 2; the first turn-on stops at the question without writing
        // the flag, the secret or PasswordLess.
        _registry.SetDword(Where.PasswordLessKey, AutoLogonLocations.PasswordLessValue, 2);
        var model = Model();
        model.AccountText = "bob@example.org";

        await model.TurnOnAsync(Password("bob-pw"));
        Assert.True(model.ShowHelloQuestion);
        Assert.Null(Winlogon(AutoLogonService.AutoAdminLogon));
        Assert.False(_secrets.HasSecret(Where.SecretName));
        Assert.Equal(2, HelloOnly);

        // Cancelling returns to the form; a plain turn-on asks again, and only the call with
        // switchOffHelloOnly writes, leaving PasswordLess 0 and a marker of 1 under AppStateKey.
        model.CancelHelloQuestion();
        Assert.True(model.ShowForm);

        await model.TurnOnAsync(Password("bob-pw"));
        await model.TurnOnAsync(Password("bob-pw"), switchOffHelloOnly: true);
        Assert.True(model.ShowDone);
        Assert.Equal(0, HelloOnly);
        Assert.Equal(1, _registry.GetDword(Where.AppStateKey, AutoLogonService.HelloChangedMarker));
        Assert.Equal("bob", Winlogon(AutoLogonService.DefaultUserName));
        Assert.Equal("1", Winlogon(AutoLogonService.AutoAdminLogon));
    }

    [Fact]
    public async Task Turn_off_clears_the_flag_and_the_secret()
    {
        var model = Model();
        model.AccountText = "alice";
        await model.TurnOnAsync(Password("alice-pw"));

        // Turning off sets AutoAdminLogon to "0" rather than deleting it, and removes the LSA
        // secret.
        await model.TurnOffAsync();

        Assert.Equal("0", Winlogon(AutoLogonService.AutoAdminLogon));
        Assert.False(_secrets.HasSecret(Where.SecretName));
        Assert.True(model.ShowForm);
        Assert.Equal("Automatic sign-in is off", model.StatusTitle);
        Assert.False(model.CanTurnOff);
    }

    [Theory]
    [InlineData(true, 2)]
    [InlineData(false, 0)]
    public async Task Turn_off_offers_Hello_only_back_when_this_tool_switched_it_off(bool putBack, int helloAfter)
    {
        // Turning on with Hello switched off leaves the marker, which makes turn-off offer to put
        // it back: yes restores 2, no leaves 0, and the marker is removed either way.
        _registry.SetDword(Where.PasswordLessKey, AutoLogonLocations.PasswordLessValue, 2);
        var model = Model();
        model.AccountText = "bob@example.org";
        await model.TurnOnAsync(Password("bob-pw"), switchOffHelloOnly: true);

        await model.TurnOffAsync();
        Assert.True(model.ShowHelloBack);

        await model.AnswerHelloBackAsync(putBack);
        Assert.Equal(helloAfter, HelloOnly);
        Assert.False(_registry.ValueExists(Where.AppStateKey, AutoLogonService.HelloChangedMarker));
        Assert.True(model.ShowForm);
    }

    [Fact]
    public async Task After_done_restart_now_or_later()
    {
        var model = Model();
        model.AccountText = "alice";
        await model.TurnOnAsync(Password("alice-pw"));

        // RestartNow calls the restarter once; Later returns to the form without restarting.
        model.RestartNow();
        Assert.Equal(1, _restarter.Restarts);

        model.Later();
        Assert.True(model.ShowForm);
        Assert.Equal(1, _restarter.Restarts);
    }

    [Fact]
    public void The_self_test_refuses_to_run_when_not_elevated()
    {
        // The self-test takes its elevation check as a function; a false answer yields a failed
        // report with this line in it.
        var report = SelfTest.Run(() => false);

        Assert.False(report.Passed);
        Assert.Contains("FAIL  Running as administrator. Start the self-test again and choose Yes.", report.Lines);
    }
}
