// Stands in for Windows: LogonUser, over a list of accounts and their passwords.
using TelreRix.Core;

namespace TelreRix.Stubs;

/// <summary>
/// The right password for a known sign-in name is accepted; anything else gets error 1326, as
/// Windows answers both an unknown name and a wrong password.
/// </summary>
public sealed class KnownAccountsChecker : ILogonChecker
{
    private const int ErrorLogonFailure = 1326;
    private readonly Dictionary<string, string> _passwords = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>How many times a password has been sent.</summary>
    public int Checks { get; private set; }

    public void Add(string userName, string domain, string password) => _passwords[domain + "\\" + userName] = password;

    public LogonCheck Check(string userName, string domain, SecretBuffer password)
    {
        Checks++;
        return _passwords.TryGetValue(domain + "\\" + userName, out var known) && password.Span.SequenceEqual(known)
            ? LogonCheck.Ok
            : LogonCheck.FromWin32Error(ErrorLogonFailure);
    }
}
