/*
 * Runs a self-test of the auto-logon pieces against throwaway registry keys and an LSA secret, and
 * reports each check as a PASS or FAIL line. First it requires elevation and locations flagged
 * safe, and it clears leftovers from an earlier run. Then it exercises raw registry and LSA
 * writes, drives AutoLogonService through turn on, status and turn off with a fake checker, asks
 * Windows to check a made-up account, and reads the signed-in account. The finally block deletes
 * the key and the secret and then verifies they are gone.
 */
using System.Security.Cryptography;
using TelreRix.Core.Native;

namespace TelreRix.Core;

/// <summary>
/// Lines keeps the report in order, and Text joins the lines with the platform's newline.
/// </summary>
public sealed record SelfTestReport(bool Passed, IReadOnlyList<string> Lines)
{
    public string Text => string.Join(Environment.NewLine, Lines);
}

public static class SelfTest
{
    // One throwaway account everywhere, for the same reason the other test locations are
    // distinctive: if a step fails partway, the leftover is obviously ours and says so.
    private const string SelfTestUser = "ALVAVEX-SelfTest-User";

    /// <summary>
    /// Cleanup removes this parent only if it didn't exist before the run and is left empty.
    /// </summary>
    private const string SelfTestParentKey = "SOFTWARE\\Fabrikam Tools";
    private const string SelfTestKey = AutoLogonLocations.SelfTestRoot;

    public static SelfTestReport Run(Func<bool>? isElevated = null)
    {
        var lines = new List<string> { "Auto Login self-test", string.Empty };
        var passed = true;

        // Prefixes each line with PASS or FAIL. A single failure clears passed, and nothing sets
        // it back.
        void Result(bool ok, string what) { lines.Add((ok ? "PASS  " : "FAIL  ") + what); if (!ok) passed = false; }

        // A caller may pass its own elevation check; otherwise Elevation.IsElevated is used. Both
        // early returns come before the try, so nothing has been written and no cleanup runs.
        if (!(isElevated ?? Elevation.IsElevated)())
        {
            Result(false, "Running as administrator. Start the self-test again and choose Yes.");
            return Finish(lines, false);
        }

        var where = AutoLogonLocations.SelfTest;
        if (!where.IsSafeForSelfTest)
        {
            Result(false, "Self-test locations are throwaway ones. Stopped before writing anything.");
            return Finish(lines, false);
        }

        var registry = new WindowsRegistry();
        var secrets = new LsaSecretStore();

        // Whether the parent key was there before, so the cleanup only removes it when the
        // self-test is what created it.
        var parentExisted = registry.KeyExists(SelfTestParentKey);
        // A key or secret left from an interrupted earlier run is removed first. An error deleting
        // the secret is ignored here.
        if (registry.KeyExists(SelfTestKey))
        {
            registry.DeleteSelfTestTree(SelfTestKey);
        }
        try { secrets.Delete(where.SecretName); } catch { }
        try
        {
            Step(Result, "Registry: write, read back and delete a text value", () =>
            {
                registry.SetString(where.WinlogonKey, "Probe", "hello");
                // The single & makes DeleteValue run even when the read-back fails, so the probe
                // is removed either way. Only then is its absence checked.
                return registry.GetString(where.WinlogonKey, "Probe") == "hello"
                    & registry.DeleteValue(where.WinlogonKey, "Probe")
                    && !registry.ValueExists(where.WinlogonKey, "Probe");
            });
            Step(Result, "Registry: write and read back a number value", () =>
            {
                registry.SetDword(where.PasswordLessKey, "Probe", 2);
                var readBack = registry.GetDword(where.PasswordLessKey, "Probe") == 2;
                var deleted = registry.DeleteValue(where.PasswordLessKey, "Probe");
                return readBack & deleted;
            });

            const string alphabet = "abcdefghijkmnopqrstuvwxyzABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            // Twenty-four random chars give a fresh value each run. The stack copy is cleared once
            // FromChars has copied it into unmanaged memory.
            Span<char> probeChars = stackalloc char[24];
            for (var i = 0; i < probeChars.Length; i++)
            {
                probeChars[i] = alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)];
            }
            using var probe = SecretBuffer.FromChars(probeChars);
            probeChars.Clear();
            using var other = SecretBuffer.FromChars("not-the-same-value");

            Step(Result, $"LSA secret {where.SecretName}: store an encrypted value",
                () => { secrets.Store(where.SecretName, probe); return true; });
            Step(Result, "LSA secret: read back and match exactly",
                () => secrets.HasSecret(where.SecretName) && secrets.Matches(where.SecretName, probe));
            Step(Result, "LSA secret: a different value doesn't match",
                () => !secrets.Matches(where.SecretName, other));
            // The TurnOn step below expects the secret to be absent, which this step leaves true
            // when it passes.
            Step(Result, "LSA secret: delete it, and it's gone",
                () => secrets.Delete(where.SecretName) && !secrets.HasSecret(where.SecretName));

            // Against a real account it would check the real password. A fake checker removes
            // any chance of the self-test changing which password the PC signs in with.
            var service = new AutoLogonService(registry, secrets,
                logon: new AlwaysOkChecker(), where, Environment.MachineName);
            // As if another tool had left a plain-text password and a countdown behind.
            registry.SetString(where.WinlogonKey, "DefaultPassword", "plain-text-left-by-another-tool");
            // These writes sit outside Step, so an exception here skips straight to the catch and
            // ends the checks.
            registry.SetString(where.WinlogonKey, "AutoLogonCount", "3");
            registry.SetDword(where.PasswordLessKey, "DevicePasswordLessBuildVersion", AutoLogonService.HelloOnlyOnValue);

            // A throwaway account: any name would do for the shape of the writes.
            var account = new AccountInfo(AccountKind.Microsoft, SelfTestUser, Environment.MachineName,
                "selftest@example.com");

            // Hello-only sign-in was set to the on value above, and permission to switch it off is
            // withheld. So TurnOn must stop with NeedsHelloOff and write neither AutoAdminLogon
            // nor the secret.
            Step(Result, "Turn on: waits for a yes before switching off Windows Hello only sign-in",
                () => service.TurnOn(account, probe, switchOffHelloOnly: false).Outcome
                      == TurnOnOutcome.NeedsHelloOff
                      && registry.GetString(where.WinlogonKey, "AutoAdminLogon") == null
                      && !secrets.HasSecret(where.SecretName));
            // The second call has permission. The domain written must be the machine name given to
            // the service, and the stored secret must equal the probe.
            Step(Result, "Turn on: saves the names and the encrypted password", () =>
            {
                var result = service.TurnOn(account, probe, switchOffHelloOnly: true);
                return result.Outcome == TurnOnOutcome.Done
                       && registry.GetString(where.WinlogonKey, "AutoAdminLogon") == "1"
                       && registry.GetString(where.WinlogonKey, "DefaultUserName") == SelfTestUser
                       && registry.GetString(where.WinlogonKey, "DefaultDomainName") == Environment.MachineName
                       && secrets.Matches(where.SecretName, probe);
            });
            // TurnOn must also have removed the plain-text password and the countdown planted
            // above.
            Step(Result, "Turn on: no plain-text password and no countdown left",
                () => !registry.ValueExists(where.WinlogonKey, "DefaultPassword")
                      && !registry.ValueExists(where.WinlogonKey, "AutoLogonCount"));
            Step(Result, "Turn on: Windows Hello only sign-in switched off (0)",
                () => registry.GetDword(where.PasswordLessKey, "DevicePasswordLessBuildVersion") == AutoLogonService.HelloOnlyOffValue);
            Step(Result, "Status reads as on, with an encrypted password", () =>
            {
                var status = service.ReadStatus();
                return status is not null && status.IsOn && status.Password == PasswordStorage.LsaSecret;
            });
            // OfferHelloOnlyBack must be true after the service switched Hello-only off.
            // AutoAdminLogon must read "0" rather than be deleted, and status must then show no
            // stored password.
            Step(Result, "Turn off: switched off and the encrypted password deleted", () =>
            {
                var result = service.TurnOff();
                if (!result.OfferHelloOnlyBack
                    || registry.GetString(where.WinlogonKey, "AutoAdminLogon") != "0"
                    || secrets.HasSecret(where.SecretName))
                {
                    return false;
                }
                var status = service.ReadStatus();
                return status is not null && !status.IsOn && status.Password == PasswordStorage.None;
            });
            // After the switch back on, WeSwitchedOffHelloOnly must be false.
            Step(Result, "Windows Hello only sign-in can be switched back on (2)", () =>
            {
                service.TurnHelloOnlyBackOn();
                return registry.GetDword(where.PasswordLessKey, "DevicePasswordLessBuildVersion") == AutoLogonService.HelloOnlyOnValue
                       && !service.WeSwitchedOffHelloOnly();
            });

            // Against a made-up account with a made-up password, so no real account is
            // involved, and the answer comes back rather than prompting anyone.
            Step(Result, "Password check: Windows turns down a made-up account", () =>
            {
                using var password = SecretBuffer.FromChars("not-a-real-password");
                // The first eight hex digits of a GUID make the name unique per run, and "." is
                // the domain. The step expects WrongPassword, the outcome FromWin32Error gives for
                // 1326.
                var result = new WindowsLogonChecker().Check(
                    "ALVAVEX-SelfTest-NoSuchUser-" + Guid.NewGuid().ToString("N")[..8], ".", password);
                return result.Outcome == LogonOutcome.WrongPassword;
            });

            // The signed-in account, and the names Winlogon would be given for it.
            var resolver = new AccountResolver(new WindowsLocalAccounts(), new WindowsAccountEnvironment());
            var lookup = resolver.CurrentUser();
            // This check uses Result directly, so an exception from the resolver goes to the catch
            // instead of being recorded as one failed line.
            Result(lookup.Account is not null,
                   lookup.Account is null
                       ? "Account detection: couldn't read the signed-in account"
                       : $"Account detection: {lookup.Account.DisplayName} is a " +
                         $"{lookup.Account.KindDescription.ToLowerInvariant()} (Winlogon would get " +
                         $"{string.Join(" or ", AutoLogonNaming.CandidatesFor(lookup.Account, resolver.MachineName))})");
        }
        catch (Exception exception)
        {
            // Only exceptions thrown outside Step reach here. The remaining checks are skipped,
            // but the finally block still cleans up.
            Result(false, "Stopped by an error: " + exception.Message);
        }
        finally
        {
            // Each cleanup action swallows its own errors, so one failure doesn't stop the rest or
            // the verification.
            try { secrets.Delete(where.SecretName); } catch { }
            try
            {
                registry.DeleteSelfTestTree(SelfTestKey);
                if (!parentExisted)
                {
                    registry.DeleteKeyIfEmpty(SelfTestParentKey);
                }
            }
            catch { }
            // Cleanup passes only if the key is gone and the secret is confirmed absent. An error
            // while checking counts as not cleaned up. Result runs before Finish reads passed, so
            // a failed cleanup fails the whole report.
            var cleanedUp = !registry.KeyExists(SelfTestKey);
            try { cleanedUp &= !secrets.HasSecret(where.SecretName); } catch { cleanedUp = false; }
            Result(cleanedUp, "Cleanup: the throwaway key and secret are deleted");
        }

        return Finish(lines, passed);
    }

    /// <summary>
    /// Turns an exception into a FAIL line with its message in parentheses, so one broken check
    /// doesn't stop the later ones.
    /// </summary>
    private static void Step(Action<bool, string> result, string what, Func<bool> test)
    {
        bool ok;
        var detail = string.Empty;
        try { ok = test(); }
        catch (Exception exception) { ok = false; detail = " (" + exception.Message + ")"; }
        result(ok, what + detail);
    }

    private static SelfTestReport Finish(List<string> lines, bool passed)
    {
        lines.Add(string.Empty);
        lines.Add(passed
            ? "PASS: everything worked. Nothing about how this PC signs in was changed."
            : "FAIL: see the lines marked FAIL above.");
        return new SelfTestReport(passed, lines);
    }

    // Stands in for checking the real account's password against the real machine.
    private sealed class AlwaysOkChecker : ILogonChecker
    {
        /// <summary>
        /// Returns Ok for any name and password, so TurnOn's outcome depends only on the registry
        /// and secret steps.
        /// </summary>
        public LogonCheck Check(string userName, string domain, SecretBuffer password) => LogonCheck.Ok;
    }
}
