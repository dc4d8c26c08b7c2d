// Stands in for Windows: the HKEY_LOCAL_MACHINE registry, kept in memory.
using TelreRix.Core;

namespace TelreRix.Stubs;

/// <summary>Values by key and name, case-insensitive as Windows has them; text and DWORDs kept apart.</summary>
public sealed class MemoryRegistry : IRegistry
{
    private readonly Dictionary<string, Dictionary<string, object>> _keys = new(StringComparer.OrdinalIgnoreCase);

    public string? GetString(string key, string name) => Get(key, name) as string;

    public int? GetDword(string key, string name) => Get(key, name) as int?;

    public void SetString(string key, string name, string value) => Set(key, name, value);

    public void SetDword(string key, string name, int value) => Set(key, name, value);

    public bool DeleteValue(string key, string name) => _keys.TryGetValue(key, out var values) && values.Remove(name);

    public bool ValueExists(string key, string name) => Get(key, name) is not null;

    private object? Get(string key, string name) =>
        _keys.TryGetValue(key, out var values) && values.TryGetValue(name, out var value) ? value : null;

    private void Set(string key, string name, object value)
    {
        if (!_keys.TryGetValue(key, out var values))
            _keys[key] = values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        values[name] = value;
    }
}
