namespace TelreRix.Core;

/// <summary>
/// Where Windows keeps its automatic sign-in settings.
///
/// The Self-Test gets its own set of these, so that it
/// never reads, changes or deletes the real LegalNoticeText, `DefaultPassword` secret and saved
/// sign-in name of this PC.
/// </summary>
public sealed record AutoLogonLocations(
    string WinlogonKey,
    string PasswordLessKey,
    string PolicySystemKey,
    string AppStateKey,
    string SecretName,
    bool IsSelfTest)
{
    /// <summary>
    /// Winlogon and PasswordLess\Device are the keys Windows reads; "DefaultPassword" is the LSA
    /// secret name Windows uses for automatic sign-in.
    /// </summary>
    public static AutoLogonLocations Windows { get; } =
        new(
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon",
            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\PasswordLess\Device",
            @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System",
            @"SOFTWARE\Fabrikam Tools\Auto Login",
            "DefaultPassword",
            false);

    /// <summary>
    /// Every key sits under SelfTestRoot and the secret name starts with "L$" without being
    /// "DefaultPassword", so IsSafeForSelfTest holds for this set.
    /// </summary>
    public static AutoLogonLocations SelfTest { get; } =
        new(
            @"SOFTWARE\Fabrikam Tools\AutoLogin SelfTest\Winlogon",
            @"SOFTWARE\Fabrikam Tools\AutoLogin SelfTest\PasswordLess",
            @"SOFTWARE\Fabrikam Tools\AutoLogin SelfTest\Policies",
            @"SOFTWARE\Fabrikam Tools\AutoLogin SelfTest\State",
            "L$ALVAVEX_AutoLogin_SelfTest",
            true);

    /// <summary>
    /// Everything the Self-Test writes and deletes lives under its own root.
    /// </summary>
    public const string RealWinlogonKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Winlogon";
    public const string RealPasswordLessKey = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\PasswordLess\Device";
    public const string PasswordLessValue = "DevicePasswordLessBuildVersion";
    public const string RealPolicySystemKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System";
    public const string RealAppStateKey = @"SOFTWARE\Fabrikam Tools\Auto Login";
    public const string RealSecretName = "DefaultPassword";
    public const string SelfTestRoot = @"SOFTWARE\Fabrikam Tools\AutoLogin SelfTest";
    /// <summary>
    /// Must match the secret name in SelfTest above; IsSafeForSelfTest checks its shape, not this
    /// constant.
    /// </summary>
    public const string SelfTestSecretName = "L$ALVAVEX_AutoLogin_SelfTest";

    /// <summary>
    /// True only for locations that actually belong to the Self-Test. The Self-Test is refused to
    /// run against anything else, even if a caller somehow built these records by hand.
    /// </summary>
    public bool IsSafeForSelfTest =>
        IsSelfTest &&
        !string.Equals(SecretName, RealSecretName, StringComparison.OrdinalIgnoreCase) &&
        SecretName.StartsWith("L$", StringComparison.Ordinal) &&
        Inside(WinlogonKey) && Inside(PasswordLessKey) && Inside(PolicySystemKey) && Inside(AppStateKey);

    /// <summary>
    /// The trailing backslash keeps a sibling key whose name only begins with the root, such as
    /// "...SelfTest2", from counting as inside; ".." is refused as well.
    /// </summary>
    internal static bool Inside(string path) =>
        path.StartsWith(SelfTestRoot + @"\", StringComparison.OrdinalIgnoreCase) &&
        !path.Contains("..", StringComparison.Ordinal);
}

/// <summary>
/// Windows' automatic sign-in settings as they appear on the main screen and which of them the
/// tool treats as "turned on".
/// </summary>
/// <param name="AutoAdminLogon">Whether automatic sign-in is on at all.</param>
/// <param name="UserName">Windows' own sign-in name (never this program's setting).</param>
/// <param name="DomainName">Windows' own domain name.</param>
/// <param name="Password">Whether a secret is stored and where.</param>
/// <param name="HelloOnlyOn">See <see cref="AutoLogonService.IsHelloOnlyOn"/>.</param>
/// <param name="SignInMessageSet">Whether a message appears on the sign-in screen.</param>
/// <param name="HasAutoLogonCount">
/// Whether an `AutoLogonCount` value exists. This program never sets it.
/// </param>
public sealed record AutoLogonStatus(
    bool AutoAdminLogon,
    string UserName,
    string DomainName,
    PasswordStorage Password,
    bool HelloOnlyOn,
    bool SignInMessageSet,
    bool HasAutoLogonCount)
{
    /// <summary>
    /// On only when the flag, a stored password and a sign-in name are all there.
    /// </summary>
    public bool IsOn =>
        AutoAdminLogon &&
        Password != PasswordStorage.None &&
        !string.IsNullOrWhiteSpace(UserName);

    /// <summary>
    /// The flag is on, but the password or sign-in name behind it is missing.
    /// </summary>
    public bool IsHalfSetUp => AutoAdminLogon && !IsOn;
}

/// <summary>
/// How <see cref="AutoLogonService.TurnOn"/> ended.
/// </summary>
public enum TurnOnOutcome
{
    /// <summary>Verified and stored; the automatic sign-in now uses it.</summary>
    Done,

    /// <summary>
    /// Windows rejected the password and nothing at all was kept. The verification result is
    /// carried in <see cref="TurnOnResult.Check"/>.
    /// </summary>
    PasswordRejected,

    /// <summary>Microsoft's "sign in with the password only" is on, which makes Windows ignore the sign-in name and password.</summary>
    NeedsHelloOff,

    /// <summary>No password was entered.</summary>
    EmptyPassword,

    /// <summary>
    /// An Entra/Organizational account, which automatic sign-in here does not support.
    /// </summary>
    NotSupported,
}

/// <summary>What <see cref="AutoLogonService.TurnOn"/> did.</summary>
public sealed record TurnOnResult(
    TurnOnOutcome Outcome,
    SignInName SavedAs = null,
    LogonCheck Check = default)
{
    /// <summary>
    /// The message the dialog shows for this outcome. `Done` and `NeedsHelloOff` say nothing.
    /// The password-rejection text lives in `Messages.For`, keyed by `LogonOutcome`.
    /// </summary>
    public string Message(AccountInfo account)
    {
        // Done and NeedsHelloOff fall through to the empty string, so the caller shows nothing for
        // them.
        return Outcome switch
        {
            TurnOnOutcome.EmptyPassword =>
                "Type the password for this account.",

            TurnOnOutcome.NotSupported =>
                "Work or school accounts (Microsoft Entra ID) aren't supported. Automatic sign-in here works with Microsoft, local and domain accounts.",

            TurnOnOutcome.PasswordRejected =>
                Messages.For(Check),

            _ => "",
        };
    }
}

/// <summary>
/// What the caller has to do after <see cref="AutoLogonService.TurnOff"/>. The Hello-only
/// switch is never switched back on behind the user's back: some workplace devices require it.
/// </summary>
/// <param name="OfferHelloOnlyBack">
/// True only when <b>this tool</b> switched password-less sign-in off earlier and it is still
/// off.
/// </param>
public sealed record TurnOffResult(bool OfferHelloOnlyBack);
