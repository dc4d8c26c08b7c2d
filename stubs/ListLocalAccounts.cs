// Stands in for Windows: this PC's own account database, as a list.
using TelreRix.Core;

namespace TelreRix.Stubs;

public sealed class ListLocalAccounts : ILocalAccounts
{
    public List<LocalAccount> Accounts { get; } = new();

    public LocalAccount? Get(string samName) =>
        Accounts.FirstOrDefault(a => string.Equals(a.SamName, samName, StringComparison.OrdinalIgnoreCase));

    public IEnumerable<LocalAccount> All() => Accounts;
}
