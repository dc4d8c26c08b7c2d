namespace TelreRix.Core;

/// <summary>Checks a password against an account without signing in to it.</summary>
public interface ILogonChecker
{
    LogonCheck Check(string userName, string domain, SecretBuffer password);
}
