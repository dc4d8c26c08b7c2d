/*
 * Turns a LogonCheck into a sentence for the user. For switches on the outcome alone. Ok gives an
 * empty string, and only the fallback arm shows the error number the check carries.
 */
namespace TelreRix.Core;

/// <summary>
/// Words for a normal person, not a Windows error number.
/// </summary>
public static class Messages
{
    /// <summary>Said when the password is the problem (the most common one).</summary>
    public const string WrongPassword =
        "That password didn't work. Use your account password, not your PIN.";

    /// <summary>
    /// For never returns this hint. It is there only for code that uses the constant directly.
    /// </summary>
    public const string MicrosoftAccountPasswordHint =
        "For a Microsoft account, that's the password you use at account.microsoft.com.";

    /// <summary>
    /// Like the hint above, For never returns this text.
    /// </summary>
    public const string EmptyPassword =
        "Type the password for this account.";

    /// <summary>
    /// Any outcome without its own arm, including Other from an unmapped error, falls to the last
    /// one. For example, FromWin32Error(42) gives "Windows couldn't check the password (error 42).
    /// Try again."
    /// </summary>
    public static string For(LogonCheck check) => check.Outcome switch
    {
        LogonOutcome.Ok => string.Empty,
        LogonOutcome.WrongPassword => WrongPassword,
        LogonOutcome.AccountRestricted =>
            "Windows won't let that account sign in right now. It may have sign-in hours or other limits set.",
        LogonOutcome.LogonTypeNotGranted =>
            "That account isn't allowed to sign in at this PC.",
        LogonOutcome.AccountDisabled =>
            "That account is turned off on this PC.",
        LogonOutcome.AccountLockedOut =>
            "That account is locked after too many wrong passwords. Wait a while, then try again.",
        LogonOutcome.PasswordExpired =>
            "That account's password has run out. Sign in to it and set a new one first.",
        LogonOutcome.AccountExpired =>
            "That account has run out. Ask whoever manages it to turn it back on.",
        LogonOutcome.NoLogonServers =>
            "Windows can't reach your work network to check the password. Connect to it, then try again.",
        _ => $"Windows couldn't check the password (error {check.Win32Error}). Try again."
    };
}
