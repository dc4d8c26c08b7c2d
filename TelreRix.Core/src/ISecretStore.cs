namespace TelreRix.Core;

/// <summary>Passwords kept by name, never in plain text.</summary>
public interface ISecretStore
{
    bool HasSecret(string name);

    /// <summary>True when the secret holds exactly these characters.</summary>
    bool Matches(string name, SecretBuffer expected);

    void Store(string name, SecretBuffer value);

    /// <summary>True when a secret was there and has been deleted.</summary>
    bool Delete(string name);
}
