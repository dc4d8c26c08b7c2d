namespace TelreRix.Core;

/// <summary>The PC the tool runs on, and the directory it may belong to.</summary>
public interface IAccountEnvironment
{
    string MachineName { get; }

    bool IsDomainJoined { get; }

    /// <summary>Whoever is signed in to this session, or null when nobody is.</summary>
    (string Sam, string Domain)? SessionUser();

    /// <summary>
    /// The directory's own spelling of the account's name and domain, or null when it can't
    /// confirm the name.
    /// </summary>
    (string Sam, string Domain)? LookupDomainAccount(string name);
}
