namespace TelreRix.Core;

/// <summary>Which kind of Windows account this is.</summary>
public enum AccountKind { Microsoft, Local, Domain, EntraId }

/// <summary>The account that will be set up for automatic sign-in.</summary>
public sealed record AccountInfo(
    AccountKind Kind,
    string SamName,
    string Domain,
    string? Email = null)
{
    /// <summary>How Windows prints the account in lists and logon UI.</summary>
    public string DisplayName => Kind switch
    {
        AccountKind.Microsoft when !string.IsNullOrEmpty(Email) => Email!,
        AccountKind.Domain or AccountKind.EntraId => $"{Domain}\\{SamName}",
        _ => SamName,
    };

    /// <summary>How the account is typed at a logon prompt.</summary>
    public string TypedName => DisplayName;

    /// <summary>A short plain-English description of the account type.</summary>
    public string KindDescription => Kind switch
    {
        AccountKind.Microsoft => "Microsoft account",
        AccountKind.Local => "Local account on " + Domain,
        AccountKind.Domain => "Domain account on " + Domain,
        _ => "Work or school account",
    };
}
