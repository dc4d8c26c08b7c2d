namespace TelreRix.Core;

/// <summary>Where the automatic sign-in password is kept, if anywhere.</summary>
public enum PasswordStorage
{
    None,

    /// <summary>Encrypted, as the LSA secret Windows reads.</summary>
    LsaSecret,

    /// <summary>As a plain-text DefaultPassword value, which any app can read.</summary>
    Plaintext,
}
