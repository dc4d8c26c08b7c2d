namespace TelreRix.Core;

/// <summary>
/// Windows' own auto sign-in settings, read or written through <see cref="IRegistry"/> and
/// <see cref="ISecretStore"/>. ONLY the service and the Self-Test drive this class, against two
/// different <see cref="AutoLogonLocations"/>.
///
/// The real app may only ever write the real keys. The Self-Test must never write the real ones.
/// Every method below receives its keys from
/// <see cref="locations"/> and nowhere else.
///
/// The settings that make up an automatic sign-in are written in full, so a half-filled set is
/// never left behind. The sign-in message values are only read, never written.
/// </summary>
public sealed class AutoLogonService(
    IRegistry registry,
    ISecretStore secrets,
    ILogonChecker logon,
    AutoLogonLocations locations,
    string machineName)
{
    /// <summary>
    /// Every key and secret name the methods below touch comes from this field, so the Self-Test
    /// and the real app can never cross over while the constructor is given the right set.
    /// </summary>
    private readonly AutoLogonLocations locations = locations;

    public const string AutoAdminLogon = "AutoAdminLogon";
    public const string DefaultUserName = "DefaultUserName";
    public const string DefaultDomainName = "DefaultDomainName";
    public const string DefaultPassword = "DefaultPassword";
    public const string AutoLogonCount = "AutoLogonCount";
    public const string LegalNoticeText = "LegalNoticeText";

    /// <summary>
    /// Remembers that <see cref="TurnOn"/> switched DevicePasswordLessBuildVersion off for us, so
    /// that turning things off later can offer to put it back.
    /// </summary>
    public const string HelloChangedMarker = "TurnedOffHelloOnlySignIn";

    /// <summary>
    /// DevicePasswordLessBuildVersion is a DWORD: 2 means on, 0 means off.
    /// </summary>
    public const int HelloOnlyOnValue = 2;
    public const int HelloOnlyOffValue = 0;

    public AutoLogonLocations Locations => locations;

    /// <summary>Reads whether Windows' automatic sign-in is on and what is stored.</summary>
    public AutoLogonStatus ReadStatus()
    {
        // An LSA secret is checked first: if both it and a plaintext DefaultPassword exist, the
        // status reports LsaSecret.
        PasswordStorage storage =
            secrets.HasSecret(locations.SecretName) ? PasswordStorage.LsaSecret
            : registry.ValueExists(locations.WinlogonKey, DefaultPassword) ? PasswordStorage.Plaintext
            : PasswordStorage.None;

        // Only "1", after trimming, counts as on; "0", a missing value or any other text reads as
        // off.
        return new AutoLogonStatus(
            AutoAdminLogon: registry.GetString(locations.WinlogonKey, AutoAdminLogon)?.Trim() == "1",
            UserName: registry.GetString(locations.WinlogonKey, DefaultUserName),
            DomainName: registry.GetString(locations.WinlogonKey, DefaultDomainName),
            Password: storage,
            HelloOnlyOn: IsHelloOnlyOn(),
            SignInMessageSet:
                HasText(locations.WinlogonKey, LegalNoticeText) ||
                HasText(locations.PolicySystemKey, LegalNoticeText),
            HasAutoLogonCount: registry.ValueExists(locations.WinlogonKey, AutoLogonCount));
    }

    /// <summary>True when Windows' password-less sign-in (DevicePasswordLessBuildVersion) is on.</summary>
    public bool IsHelloOnlyOn()
    {
        // A missing or non-numeric value counts as off.
        int? value = registry.GetDword(locations.PasswordLessKey, AutoLogonLocations.PasswordLessValue);
        // Only exactly 2 counts as on; any other number, such as 0 or 1, reads as off.
        return value == HelloOnlyOnValue;
    }

    /// <summary>
    /// Checks the password against the account first and, only for a Microsoft account while
    /// Hello-only is on, also switches that off. Everything else is written only once the
    /// password is proven correct.
    /// </summary>
    /// <param name="password">The caller owns and disposes the buffer.</param>
    public TurnOnResult TurnOn(AccountInfo account, SecretBuffer password, bool switchOffHelloOnly)
    {
        ArgumentNullException.ThrowIfNull(account);
        ArgumentNullException.ThrowIfNull(password);

        if (account.Kind == AccountKind.EntraId)
            return new TurnOnResult(TurnOnOutcome.NotSupported);

        if (password.Length == 0)
            return new TurnOnResult(TurnOnOutcome.EmptyPassword);

        // The form Windows itself would pick first, then the other ones Windows accepts for
        // the same account. The first one that the password actually opens wins and is what
        // gets saved; anything else would leave the countdown unable to log in.
        //
        // A wrong password stops the loop at once: trying another form is only sensible when
        // the account could not be located, and re-running the same password several times in
        // a row would lock the account out.
        SignInName accepted = null;
        // Stays default when the loop never runs, i.e. when there are no candidates, so the
        // rejection then carries an empty check.
        LogonCheck lastRejection = default;

        IReadOnlyList<SignInName> candidates = AutoLogonNaming.CandidatesFor(account, machineName);

        for (int i = 0; i < candidates.Count; i++)
        {
            LogonCheck check = logon.Check(candidates[i].UserName, candidates[i].DomainName, password);

            // The first accepted form ends the search, so a later form is never tried and the
            // password is sent only as often as needed.
            if (check.Outcome == LogonOutcome.Ok)
            {
                accepted = candidates[i];
                break;
            }

            // Only the first form's answer is shown if every form fails.
            if (i == 0)
                lastRejection = check;

            // Any answer other than WrongPassword, such as an account that could not be found,
            // lets the next form be tried; the comment above explains why WrongPassword stops it.
            if (check.Outcome == LogonOutcome.WrongPassword)
                break;
        }

        // Reached both when every form failed and when the loop stopped early; nothing has been
        // written in either case.
        if (accepted is null)
            return new TurnOnResult(TurnOnOutcome.PasswordRejected, Check: lastRejection);

        // Only a Microsoft account is affected by the Hello-only switch, and the question is
        // asked only after the password has been proven correct.
        bool turnsHelloOnlyOff = account.Kind == AccountKind.Microsoft && IsHelloOnlyOn();

        // Nothing has been stored at this point, so returning here leaves the PC untouched; the
        // caller asks and calls again with consent.
        if (turnsHelloOnlyOff && !switchOffHelloOnly)
            return new TurnOnResult(TurnOnOutcome.NeedsHelloOff, accepted);

        // The password is stored first: if storing it fails, no setting has been changed yet.
        secrets.Store(locations.SecretName, password);

        // A plaintext DefaultPassword is removed so that only the secret stored above is left
        // holding the password.
        registry.DeleteValue(locations.WinlogonKey, DefaultPassword);
        // An existing AutoLogonCount is cleared, so the sign-in is not limited to a set number of
        // times.
        registry.DeleteValue(locations.WinlogonKey, AutoLogonCount);

        // Written in full on every TurnOn: a half-filled state survives nothing.
        registry.SetString(locations.WinlogonKey, DefaultUserName, accepted.UserName);
        registry.SetString(locations.WinlogonKey, DefaultDomainName, accepted.DomainName);

        if (turnsHelloOnlyOff)
        {
            // The marker is written only together with this switch-off, so it never claims a
            // change this tool did not make.
            registry.SetDword(locations.PasswordLessKey, AutoLogonLocations.PasswordLessValue, HelloOnlyOffValue);
            // Written at that moment so that turning things off later knows to offer it back.
            registry.SetDword(locations.AppStateKey, HelloChangedMarker, 1);
        }

        // The flag goes on last, after the password and sign-in name are in place, so a failure
        // earlier never leaves the flag on with the settings behind it missing.
        registry.SetString(locations.WinlogonKey, AutoAdminLogon, "1");

        return new TurnOnResult(TurnOnOutcome.Done, accepted);
    }

    /// <summary>Turns Windows' automatic sign-in off and removes the stored password.</summary>
    public TurnOffResult TurnOff()
    {
        // The flag goes off before the secret is removed, so a failure partway leaves sign-in off
        // rather than on without a password.
        registry.SetString(locations.WinlogonKey, AutoAdminLogon, "0");
        secrets.Delete(locations.SecretName);
        registry.DeleteValue(locations.WinlogonKey, DefaultPassword);

        // LegalNoticeText and the saved sign-in name are left alone.
        return new TurnOffResult(WeSwitchedOffHelloOnly() && !IsHelloOnlyOn());
    }

    /// <summary>
    /// True when this tool switched password-less sign-in off. Set once by TurnOn at that moment.
    /// </summary>
    public bool WeSwitchedOffHelloOnly()
    {
        // Only exactly 1 counts; a missing marker reads as false.
        int? value = registry.GetDword(locations.AppStateKey, HelloChangedMarker);
        return value == 1;
    }

    /// <summary>Puts password-less sign-in back on and forgets that we had switched it off.</summary>
    public void TurnHelloOnlyBackOn()
    {
        registry.SetDword(locations.PasswordLessKey, AutoLogonLocations.PasswordLessValue, HelloOnlyOnValue);
        // The marker is cleared after the switch is back on; if setting the switch fails, the
        // marker stays and the offer can be repeated.
        registry.DeleteValue(locations.AppStateKey, HelloChangedMarker);
    }

    /// <summary>Forgets, without touching the switch itself, that we had switched it off.</summary>
    public void KeepHelloOnlyOff()
    {
        registry.DeleteValue(locations.AppStateKey, HelloChangedMarker);
    }

    private bool HasText(string key, string name)
    {
        return !string.IsNullOrWhiteSpace(registry.GetString(key, name));
    }
}
