/*
 * Maps a resolved account to the user-and-authority pairs Windows may accept for automatic
 * sign-in, choosing them by account kind.
 */
namespace TelreRix.Core;

/// <summary>Builds the account names Windows expects for automatic sign-in.</summary>
public static class AutoLogonNaming
{
    /// <summary>
    /// Authority paired with a Microsoft account's email; AccountResolver matches a typed
    /// "MicrosoftAccount\" prefix against it ignoring case.
    /// </summary>
    public const string MicrosoftAccountAuthority = "MicrosoftAccount";

    /// <summary>
    /// A Microsoft account with an email yields two candidates: the login name under the machine
    /// name first, then the email under MicrosoftAccount. EntraId yields none.
    /// </summary>
    public static IReadOnlyList<SignInName> CandidatesFor(AccountInfo account, string machineName) =>
        account.Kind switch
        {
            AccountKind.Local => new[] { new SignInName(account.SamName, machineName) },
            AccountKind.Domain => new[] { new SignInName(account.SamName, account.Domain) },
            AccountKind.Microsoft when !string.IsNullOrEmpty(account.Email) => new[]
            {
                new SignInName(account.SamName, machineName),
                new SignInName(account.Email!, MicrosoftAccountAuthority),
            },
            AccountKind.Microsoft => new[] { new SignInName(account.SamName, machineName) },
            _ => Array.Empty<SignInName>(),
        };
}
