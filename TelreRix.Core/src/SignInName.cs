namespace TelreRix.Core;

/// <summary>An account name and the authority Windows expects it to use.</summary>
public sealed record SignInName(string UserName, string DomainName)
{
    /// <summary>
    /// Prints as DomainName\UserName, for example "PC1\alice".
    /// </summary>
    public override string ToString() => $"{DomainName}\\{UserName}";
}
