namespace TelreRix.Core;

/// <summary>
/// The result of checking a password against an account without signing in.
/// </summary>
public readonly record struct LogonCheck(LogonOutcome Outcome, int Win32Error = 0)
{
    /// <summary>
    /// Win32Error stays 0 here. Messages prints the number only for Other, so a zero never reaches
    /// the user.
    /// </summary>
    public static LogonCheck Ok => new(LogonOutcome.Ok);

    /// <summary>
    /// The raw code is kept next to the mapped outcome so unmapped errors can still be shown by
    /// number. 1327, 1328 and 1329 all map to AccountRestricted, and 1330 and 1907 both map to
    /// PasswordExpired.
    /// </summary>
    public static LogonCheck FromWin32Error(int error) => new(error switch
    {
        1326 => LogonOutcome.WrongPassword, // ERROR_LOGON_FAILURE
        1327 => LogonOutcome.AccountRestricted, // ERROR_ACCOUNT_RESTRICTION
        1328 or 1329 // ERROR_INVALID_LOGON_HOURS, ERROR_INVALID_WORKSTATION
            => LogonOutcome.AccountRestricted,
        1330 or 1907 // ERROR_PASSWORD_EXPIRED, ERROR_PASSWORD_MUST_CHANGE
            => LogonOutcome.PasswordExpired,
        1331 => LogonOutcome.AccountDisabled, // ERROR_ACCOUNT_DISABLED
        1385 => LogonOutcome.LogonTypeNotGranted, // ERROR_LOGON_TYPE_NOT_GRANTED
        1311 => LogonOutcome.NoLogonServers, // ERROR_NO_LOGON_SERVERS
        1793 => LogonOutcome.AccountExpired, // ERROR_ACCOUNT_EXPIRED
        1909 => LogonOutcome.AccountLockedOut, // ERROR_ACCOUNT_LOCKED_OUT
        _ => LogonOutcome.Other
    }, error);
}
