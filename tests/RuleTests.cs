/*
 * Tests the rules the jobs rest on, directly: how AccountResolver reads each form of a typed name,
 * how it classifies the session user, which sign-in names AutoLogonNaming offers for each kind,
 * how LogonCheck and Messages turn Windows error codes into outcomes and words, when ReadStatus
 * counts automatic sign-in as on or half set up, and which AutoLogonLocations pass
 * IsSafeForSelfTest. The fixture is PC1, joined to a domain whose directory holds one account
 * spelled with a capital letter, so a test can see whose spelling wins.
 */
using TelreRix.Core;
using TelreRix.Stubs;

namespace TelreRix.Tests;

/// <summary>The rules the jobs rest on.</summary>
public sealed class RuleTests
{
    private const string NotFound = AccountResolver.NotFoundMessage;

    private readonly ListLocalAccounts _locals = new();
    /// <summary>
    /// Domain-joined by default; one test turns it off.
    /// </summary>
    private readonly FixedAccountEnvironment _environment = new("PC1") { IsDomainJoined = true };
    private readonly AccountResolver _resolver;

    public RuleTests()
    {
        _locals.Accounts.Add(new LocalAccount("alice", false, "", ""));
        _locals.Accounts.Add(new LocalAccount("bob", true, "bob@example.org", "MicrosoftAccount"));
        // Capitalised here so a found domain account must carry the directory's spelling, not the
        // typed one.
        _environment.Directory.Add(("Carol", "CORP"));
        _resolver = new AccountResolver(_locals, _environment);
    }

    [Theory]
    [InlineData("ALICE", AccountKind.Local, "alice", "PC1")]
    [InlineData(@"\alice", AccountKind.Local, "alice", "PC1")]
    [InlineData(@"pc1\alice", AccountKind.Local, "alice", "PC1")]
    [InlineData(" BOB@example.org ", AccountKind.Microsoft, "bob", "PC1")]
    [InlineData(@"MicrosoftAccount\bob@example.org", AccountKind.Microsoft, "bob", "PC1")]
    [InlineData(@"corp\carol", AccountKind.Domain, "Carol", "CORP")]
    [InlineData("carol", AccountKind.Domain, "Carol", "CORP")]
    [InlineData(@"corp\dave", AccountKind.Domain, "dave", "CORP")]
    public void Find_takes_every_form_of_a_name(string typed, AccountKind kind, string sam, string domain)
    {
        // Find answers with an Account or a Problem.
        var account = _resolver.Find(typed).Account;

        // The expected value copies the found Email, so only kind, name and domain are compared;
        // case, a leading backslash, the PC's name, surrounding spaces and the MicrosoftAccount
        // prefix all lead back to the same local account.
        Assert.Equal(new AccountInfo(kind, sam, domain, account?.Email), account);
    }

    /// <summary>
    /// Refused: null or blank input, two backslashes, a blank name after the domain, AzureAD, the
    /// MicrosoftAccount prefix on a name that isn't an email, and emails no local account is linked
    /// to.
    /// </summary>
    [Theory]
    [InlineData(null, AccountResolver.EmptyMessage)]
    [InlineData("  ", AccountResolver.EmptyMessage)]
    [InlineData(@"CORP\a\b", NotFound)]
    [InlineData(@"CORP\ ", NotFound)]
    [InlineData(@"azuread\dana", AccountResolver.EntraMessage)]
    [InlineData(@"MicrosoftAccount\carol", NotFound)]
    [InlineData(@".\carol@corp.example", NotFound)]
    [InlineData("carol@corp.example", NotFound)]
    [InlineData("zed", NotFound)]
    public void Find_refuses_what_it_cannot_confirm(string? typed, string problem)
    {
        var lookup = _resolver.Find(typed);

        Assert.Null(lookup.Account);
        Assert.Equal(problem, lookup.Problem);
    }

    [Fact]
    public void Find_on_a_PC_without_a_domain_asks_no_directory()
    {
        // Off the domain, both a bare name and DOMAIN\name come back not found.
        _environment.IsDomainJoined = false;

        Assert.Equal(NotFound, _resolver.Find("carol").Problem);
        Assert.Equal(NotFound, _resolver.Find(@"corp\dave").Problem);
    }

    [Fact]
    public void The_session_user_becomes_the_kind_of_account_its_authority_says()
    {
        // With no session user the answer is the empty-name message.
        Assert.Equal(AccountResolver.EmptyMessage, _resolver.CurrentUser().Problem);

        // An azuread authority gives an Entra ID account, the PC's own name a local one (its
        // linked email when it has one), and any other authority a DOMAIN\name.
        _environment.Session = ("dana", "azuread");
        Assert.Equal(AccountKind.EntraId, _resolver.CurrentUser().Account!.Kind);
        _environment.Session = ("bob", "pc1");
        Assert.Equal("bob@example.org", _resolver.CurrentUser().Account!.TypedName);
        _environment.Session = ("erin", "PC1");
        Assert.Equal(new AccountInfo(AccountKind.Local, "erin", "PC1"), _resolver.CurrentUser().Account);
        _environment.Session = ("frank", "OTHER");
        Assert.Equal(@"OTHER\frank", _resolver.CurrentUser().Account!.TypedName);
    }

    [Fact]
    public void Naming_gives_the_forms_Windows_accepts_for_each_kind()
    {
        // Lists the names Windows will be offered for each kind, in order, joined by spaces.
        static string Names(AccountInfo account) =>
            string.Join(" ", AutoLogonNaming.CandidatesFor(account, "PC1"));

        Assert.Equal(@"PC1\alice", Names(new AccountInfo(AccountKind.Local, "alice", "PC1")));
        Assert.Equal(@"CORP\carol", Names(new AccountInfo(AccountKind.Domain, "carol", "CORP")));
        // A linked account gets two forms, local first; without an email only the local form, and
        // Entra ID none.
        Assert.Equal(@"PC1\bob MicrosoftAccount\bob@example.org",
            Names(new AccountInfo(AccountKind.Microsoft, "bob", "PC1", "bob@example.org")));
        Assert.Equal(@"PC1\bob", Names(new AccountInfo(AccountKind.Microsoft, "bob", "PC1")));
        Assert.Equal("", Names(new AccountInfo(AccountKind.EntraId, "dana", "AzureAD")));
    }

    [Theory]
    [InlineData(1326, LogonOutcome.WrongPassword, Messages.WrongPassword)]
    [InlineData(1329, LogonOutcome.AccountRestricted, "Windows won't let that account sign in right now.")]
    [InlineData(1907, LogonOutcome.PasswordExpired, "That account's password has run out.")]
    [InlineData(1909, LogonOutcome.AccountLockedOut, "That account is locked")]
    [InlineData(5, LogonOutcome.Other, "Windows couldn't check the password (error 5).")]
    public void Windows_errors_become_outcomes_and_words(int error, LogonOutcome outcome, string words)
    {
        // Each code maps to one outcome and a message; LogonCheck.Ok gives an empty message.
        var check = LogonCheck.FromWin32Error(error);

        Assert.Equal(outcome, check.Outcome);
        Assert.StartsWith(words, Messages.For(check));
        Assert.Equal("", Messages.For(LogonCheck.Ok));
    }

    [Theory]
    [InlineData(" 1 ", "secret", "alice", true, false)]
    [InlineData("1", "plain", "alice", true, false)]
    [InlineData("1", "", "alice", false, true)]
    [InlineData("1", "secret", " ", false, true)]
    [InlineData("yes", "secret", "alice", false, false)]
    public void Status_is_on_only_with_the_flag_a_password_and_a_name(
        string flag, string password, string user, bool on, bool halfSetUp)
    {
        // On needs the flag "1" (spaces around it are ignored), a password and a user name; with
        // flag "1", a missing password or a blank name makes it half set up, while "yes" is
        // neither on nor half set up.
        var registry = new MemoryRegistry();
        var secrets = new MemorySecretStore();
        var where = AutoLogonLocations.Windows;
        registry.SetString(where.WinlogonKey, AutoLogonService.AutoAdminLogon, flag);
        registry.SetString(where.WinlogonKey, AutoLogonService.DefaultUserName, user);
        // "plain" puts the password in the registry, "secret" in the secret store, and "" nowhere.
        if (password == "plain") registry.SetString(where.WinlogonKey, AutoLogonService.DefaultPassword, "x");
        using var secret = SecretBuffer.FromChars("x");
        if (password == "secret") secrets.Store(where.SecretName, secret);

        var status = new AutoLogonService(registry, secrets, new KnownAccountsChecker(), where, "PC1").ReadStatus();

        Assert.Equal(on, status.IsOn);
        Assert.Equal(halfSetUp, status.IsHalfSetUp);
    }

    [Fact]
    public void Only_the_self_test_locations_are_safe_for_the_self_test()
    {
        // Each with-copy changes one member and must fail: the self-test flag, the real secret
        // name, another secret name, a sibling key that only begins with the root's name, and a
        // path climbing out through "..".
        var selfTest = AutoLogonLocations.SelfTest;

        Assert.True(selfTest.IsSafeForSelfTest);
        Assert.False(AutoLogonLocations.Windows.IsSafeForSelfTest);
        Assert.False((selfTest with { IsSelfTest = false }).IsSafeForSelfTest);
        Assert.False((selfTest with { SecretName = AutoLogonLocations.RealSecretName }).IsSafeForSelfTest);
        Assert.False((selfTest with { SecretName = "SelfTestSecret" }).IsSafeForSelfTest);
        Assert.False((selfTest with { AppStateKey = AutoLogonLocations.SelfTestRoot + "2" }).IsSafeForSelfTest);
        Assert.False((selfTest with { WinlogonKey = AutoLogonLocations.SelfTestRoot + @"\..\Winlogon" }).IsSafeForSelfTest);
    }
}
