// Stands in for Windows: the LSA secrets, kept in memory.
using TelreRix.Core;

namespace TelreRix.Stubs;

/// <summary>Secrets by name, each a copy of the characters it was given.</summary>
public sealed class MemorySecretStore : ISecretStore
{
    private readonly Dictionary<string, char[]> _secrets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>An empty secret counts as none, as LSA's does.</summary>
    public bool HasSecret(string name) => _secrets.TryGetValue(name, out var value) && value.Length > 0;

    public bool Matches(string name, SecretBuffer expected) =>
        _secrets.TryGetValue(name, out var value) && expected.Span.SequenceEqual(value);

    public void Store(string name, SecretBuffer value) => _secrets[name] = value.Span.ToArray();

    public bool Delete(string name) => _secrets.Remove(name);
}
