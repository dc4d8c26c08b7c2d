using Microsoft.Win32;
using TelreRix.Core;

namespace TelreRix.Core.Native;

/// <summary>
/// Values under HKEY_LOCAL_MACHINE, in its 64-bit view: the keys Winlogon itself reads.
/// </summary>
public sealed class WindowsRegistry : IRegistry
{
    public string? GetString(string key, string name)
    {
        using var k = Open(key, writable: false);
        return k?.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string;
    }

    public int? GetDword(string key, string name)
    {
        using var k = Open(key, writable: false);
        return k?.GetValue(name) as int?;
    }

    public void SetString(string key, string name, string value)
    {
        using var k = Create(key);
        k.SetValue(name, value, RegistryValueKind.String);
    }

    public void SetDword(string key, string name, int value)
    {
        using var k = Create(key);
        k.SetValue(name, value, RegistryValueKind.DWord);
    }

    public bool DeleteValue(string key, string name)
    {
        using var k = Open(key, writable: true);
        if (k?.GetValue(name) is null) return false;
        k.DeleteValue(name, throwOnMissingValue: false);
        return true;
    }

    public bool ValueExists(string key, string name)
    {
        using var k = Open(key, writable: false);
        return k?.GetValue(name) is not null;
    }

    public bool KeyExists(string key)
    {
        using var k = Open(key, writable: false);
        return k is not null;
    }

    /// <summary>
    /// Deletes a key with everything below it, but only the Self-Test's root or a key inside it:
    /// any other path throws before anything is touched.
    /// </summary>
    public void DeleteSelfTestTree(string key)
    {
        if (!string.Equals(key, AutoLogonLocations.SelfTestRoot, StringComparison.OrdinalIgnoreCase) &&
            !AutoLogonLocations.Inside(key))
        {
            throw new ArgumentException("Only the self-test's own keys may be deleted.", nameof(key));
        }
        using var hive = Hive();
        hive.DeleteSubKeyTree(key, throwOnMissingSubKey: false);
    }

    /// <summary>Deletes the key only when it holds no values and no keys.</summary>
    public void DeleteKeyIfEmpty(string key)
    {
        using (var k = Open(key, writable: false))
        {
            if (k is null || k.ValueCount > 0 || k.SubKeyCount > 0) return;
        }
        using var hive = Hive();
        hive.DeleteSubKey(key, throwOnMissingSubKey: false);
    }

    private static RegistryKey Hive() => RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

    private static RegistryKey? Open(string key, bool writable)
    {
        using var hive = Hive();
        return hive.OpenSubKey(key, writable);
    }

    private static RegistryKey Create(string key)
    {
        using var hive = Hive();
        return hive.CreateSubKey(key, writable: true);
    }
}
