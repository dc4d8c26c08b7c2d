namespace TelreRix.Core;

/// <summary>A resolved account, or a plain-English reason why there isn't one.</summary>
public sealed record AccountLookup(AccountInfo? Account, string? Problem)
{
    public static AccountLookup Found(AccountInfo account) => new(account, null);
    public static AccountLookup Failed(string problem) => new(null, problem);
}

/// <summary>
/// Turns typed names into accounts, and the current account into a default to
/// fill in — the parts of account handling that depend on where we are running.
/// </summary>
public sealed class AccountResolver
{
    private readonly ILocalAccounts _localAccounts;
    private readonly IAccountEnvironment _environment;

    public AccountResolver(ILocalAccounts localAccounts, IAccountEnvironment environment)
    {
        _localAccounts = localAccounts;
        _environment = environment;
    }

    public string MachineName => _environment.MachineName;

    /// <summary>
    /// The account for whoever is signed in to this computer, for filling in the
    /// Account box when the tool opens.
    /// </summary>
    public AccountLookup CurrentUser()
    {
        var session = _environment.SessionUser();
        if (session is null)
        {
            // No session user gets the same prompt as an empty Account box.
            return AccountLookup.Failed(EmptyMessage);
        }

        var (sam, domain) = session.Value;

        // A Microsoft Entra account signs in as AzureAD\<name>; report it as such.
        if (string.Equals(domain, EntraAuthority, StringComparison.OrdinalIgnoreCase))
        {
            return AccountLookup.Found(new AccountInfo(AccountKind.EntraId, sam, domain));
        }

        if (IsThisPc(domain))
        {
            // The session is on this PC. If the local database has no entry, it is still reported
            // as a local account rather than a failure.
            var local = _localAccounts.Get(sam);
            return AccountLookup.Found(local is not null
                ? ToInfo(local)
                : new AccountInfo(AccountKind.Local, sam, MachineName));
        }

        // Any other authority counts as a domain, without asking the directory.
        return AccountLookup.Found(new AccountInfo(AccountKind.Domain, sam, domain));
    }

    /// <summary>Find an account by name, email, or domain\user.</summary>
    public AccountLookup Find(string? typed)
    {
        // Null counts as empty, and surrounding spaces are ignored.
        var text = (typed ?? "").Trim();
        if (text.Length == 0)
        {
            return AccountLookup.Failed(EmptyMessage);
        }

        string? domain = null;
        string name = text;

        // Only the first backslash splits. "CORP\alice" gives domain "CORP" and name "alice".
        // "\alice" gives an empty domain, which counts as this PC.
        var slash = text.IndexOf('\\');
        if (slash >= 0)
        {
            domain = text[..slash].Trim();
            name = text[(slash + 1)..].Trim();
            // A second backslash or an empty name part is refused.
            if (name.Length == 0 || name.Contains('\\'))
            {
                return AccountLookup.Failed(NotFoundMessage);
            }
        }

        // Compared case-insensitively, so "azuread\x" is refused too.
        if (domain is not null && string.Equals(domain, EntraAuthority, StringComparison.OrdinalIgnoreCase))
        {
            return AccountLookup.Failed(EntraMessage);
        }

        if (domain is not null && string.Equals(domain, AutoLogonNaming.MicrosoftAccountAuthority, StringComparison.OrdinalIgnoreCase))
        {
            // Only Microsoft accounts linked on this PC match, never a domain account.
            return FindMicrosoftAccount(name) ?? AccountLookup.Failed(NotFoundMessage);
        }

        // A local account named explicitly, or named by the PC's own name.
        if (domain is null or "" or "." || IsThisPc(domain))
        {
            // An email is looked up among the Microsoft accounts on this PC first.
            if (name.Contains('@'))
            {
                var asMicrosoft = FindMicrosoftAccount(name);
                if (asMicrosoft is not null) return asMicrosoft;
                // Not one of the Microsoft accounts on this PC. It might be a
                // domain account typed with an email — try that before giving up.
                if (domain is null && _environment.IsDomainJoined)
                {
                    // The email is passed as a single name with no typed domain, so an unconfirmed
                    // name fails instead of using the typed-name fallback.
                    return FindDomainAccount(name);
                }
                // ".\" or "PC\" before an email means this PC only, so the domain is not tried.
                return AccountLookup.Failed(NotFoundMessage);
            }

            var local = _localAccounts.Get(name);
            if (local is not null)
            {
                return AccountLookup.Found(ToInfo(local));
            }
            // Not a local account — on a domain-joined PC, fall back to the domain
            // so people can type a domain user without the DOMAIN\ prefix. On a
            // standalone PC there is no domain to try, so that's an answer.
            if (domain is null && _environment.IsDomainJoined)
            {
                return FindDomainAccount(name);
            }
            return AccountLookup.Failed(NotFoundMessage);
        }

        // The whole text goes to the directory. The typed parts are kept for the fallback when the
        // directory can't confirm it.
        return FindDomainAccount(domain + "\\" + name, domain, name);
    }

    /// <summary>How an account is described in the confirmation message.</summary>
    public string Describe(string? userName, string? domainName)
    {
        if (string.IsNullOrWhiteSpace(userName))
        {
            return "an account";
        }
        // An empty domain, ".", or this PC's name means a local account.
        if (string.IsNullOrWhiteSpace(domainName) || IsThisPc(domainName) || domainName == ".")
        {
            // A local account: use the linked Microsoft account's email if it has
            // one, otherwise the plain login name.
            var local = _localAccounts.Get(userName);
            return local is { HasInternetIdentity: true, InternetPrincipalName.Length: > 0 }
                ? local.InternetPrincipalName
                : userName;
        }
        if (string.Equals(domainName, AutoLogonNaming.MicrosoftAccountAuthority, StringComparison.OrdinalIgnoreCase))
        {
            // Under the Microsoft authority, the user name is already the email.
            return userName;
        }
        return $"{domainName}\\{userName}";
    }

    private AccountLookup? FindMicrosoftAccount(string? email)
    {
        // Case-insensitive. If several accounts share the email, the first listed wins.
        var hit = _localAccounts.All()
            .FirstOrDefault(a => a.HasInternetIdentity &&
                                 string.Equals(a.InternetPrincipalName, email, StringComparison.OrdinalIgnoreCase));
        return hit is null ? null : AccountLookup.Found(ToInfo(hit));
    }

    private AccountLookup FindDomainAccount(string name, string? typedDomain = null, string? typedUser = null)
    {
        var found = _environment.LookupDomainAccount(name);
        if (found is not null)
        {
            // Uses the directory's spelling of the name and domain, not what was typed.
            return AccountLookup.Found(new AccountInfo(AccountKind.Domain, found.Value.Sam, found.Value.Domain));
        }

        // The directory didn't confirm the name. On a domain-joined PC, offer the
        // DOMAIN\user that was typed rather than refusing before Windows has tried it.
        if (typedDomain is not null && typedUser is not null
            && _environment.IsDomainJoined && !typedUser.Contains('@'))
        {
            // "corp\alice" becomes domain "CORP" and user "alice". This is only offered when the
            // user part has no '@'.
            return AccountLookup.Found(new AccountInfo(
                AccountKind.Domain, typedUser, typedDomain.ToUpperInvariant()));
        }

        return AccountLookup.Failed(NotFoundMessage);
    }

    /// <summary>
    /// Any linked identity makes it a Microsoft account. Either way, its domain is this machine's
    /// name.
    /// </summary>
    private AccountInfo ToInfo(LocalAccount account) =>
        account.HasInternetIdentity
            ? new AccountInfo(AccountKind.Microsoft, account.SamName, MachineName, account.InternetPrincipalName)
            : new AccountInfo(AccountKind.Local, account.SamName, MachineName);

    private bool IsThisPc(string? domain) =>
        string.Equals(domain, _environment.MachineName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The authority a Microsoft Entra account signs in as — not supported by this tool.</summary>
    public const string EntraAuthority = "AzureAD";

    public const string NotFoundMessage =
        "We couldn't find that account on this PC. Check the spelling.";
    public const string EmptyMessage =
        "Type the name or email of the account to sign in to.";
    public const string EntraMessage =
        "Work or school accounts (Microsoft Entra ID) aren't supported. " +
        "Automatic sign-in here works with Microsoft, local and domain accounts.";
}
