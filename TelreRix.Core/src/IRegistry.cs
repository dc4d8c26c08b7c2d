namespace TelreRix.Core;

/// <summary>
/// Values under HKEY_LOCAL_MACHINE. Every key is a path below it, as in
/// <see cref="AutoLogonLocations"/>.
/// </summary>
public interface IRegistry
{
    /// <summary>A text value, or null when it is missing.</summary>
    string? GetString(string key, string name);

    /// <summary>A DWORD value, or null when it is missing or not a number.</summary>
    int? GetDword(string key, string name);

    void SetString(string key, string name, string value);

    void SetDword(string key, string name, int value);

    /// <summary>True when a value was there and has been deleted.</summary>
    bool DeleteValue(string key, string name);

    bool ValueExists(string key, string name);
}
