namespace TelreRix.Core;

/// <summary>The accounts held on this PC.</summary>
public interface ILocalAccounts
{
    /// <summary>The account with this login name, or null when there is none.</summary>
    LocalAccount? Get(string samName);

    IEnumerable<LocalAccount> All();
}
