// Stands in for Windows: the PC's name, its session user, and the domain's directory.
using TelreRix.Core;

namespace TelreRix.Stubs;

public sealed class FixedAccountEnvironment(string machineName) : IAccountEnvironment
{
    public string MachineName => machineName;

    public bool IsDomainJoined { get; set; }

    public (string Sam, string Domain)? Session { get; set; }

    /// <summary>The domain's accounts, spelled as the directory keeps them.</summary>
    public List<(string Sam, string Domain)> Directory { get; } = new();

    public (string Sam, string Domain)? SessionUser() => Session;

    /// <summary>Takes "user" or "DOMAIN\user", case-insensitively, and answers in the directory's spelling.</summary>
    public (string Sam, string Domain)? LookupDomainAccount(string name)
    {
        var slash = name.IndexOf('\\');
        var sam = name[(slash + 1)..];
        var domain = slash < 0 ? null : name[..slash];
        return Directory.Where(a => string.Equals(a.Sam, sam, StringComparison.OrdinalIgnoreCase)
                && (domain is null || string.Equals(a.Domain, domain, StringComparison.OrdinalIgnoreCase)))
            .Cast<(string Sam, string Domain)?>().FirstOrDefault();
    }
}
