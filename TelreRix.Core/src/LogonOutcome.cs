namespace TelreRix.Core;

/// <summary>What Windows said about a password, as <see cref="LogonCheck.FromWin32Error"/> maps it.</summary>
public enum LogonOutcome
{
    Ok,
    WrongPassword,
    AccountRestricted,
    PasswordExpired,
    AccountDisabled,
    LogonTypeNotGranted,
    NoLogonServers,
    AccountExpired,
    AccountLockedOut,
    Other,
}
