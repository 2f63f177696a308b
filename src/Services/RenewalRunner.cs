using System.IO;
using System.Security.Principal;
using ExchangeCertManager.Models;

namespace ExchangeCertManager.Services;

/// <summary>
/// Renews whatever's due, quietly, for the nightly task. Every failure goes into the log and into the
/// list of problems handed on for alerting. Nothing here can pop a dialog: the window may not even be open.
/// </summary>
public static class RenewalRunner
{
    /// <summary>The argument the task runs with, so the exe goes straight to renewal and exits.</summary>
    public const string Argument = "--renew-acme";

    /// <summary>Certificates expiring within this many days are renewed.</summary>
    public const int RenewWithinDays = 30;

    /// <summary>
    /// A flag that makes the next run first check that renewal would work; the run deletes it.
    /// </summary>
    public static string CheckFlag => Path.Combine(AppPaths.ProgramData, "check-next-run");

    public static async Task<int> RunAsync(bool force)
    {
        Log.Info("Nightly task started as " + WindowsIdentity.GetCurrent().Name);
        var problems = new List<string>();
        var code = await RenewAsync(force, problems);
        var alertCode = await AlertRunner.RunAsync(problems);
        // Returns 0 only when both renewal and alerting succeeded, otherwise 1.
        return code == 0 && alertCode == 0 ? 0 : 1;
    }

    private static async Task<int> RenewAsync(bool force, List<string> problems)
    {
        var renewals = AcmeService.LoadRenewals();
        if (renewals.Count == 0)
        {
            Log.Info("No Let's Encrypt renewals are configured.");
            // A pending check flag is cleared even when nothing is configured, so it doesn't
            // linger.
            try { File.Delete(CheckFlag); } catch { }
            return 0;
        }

        if (File.Exists(CheckFlag))
        {
            // The flag is deleted before the check runs, so a check that fails or throws doesn't
            // repeat every night.
            try { File.Delete(CheckFlag); } catch { }
            // A failed check stops the run before anything is issued. Results are saved here
            // because the save at the end is never reached. Problems are picked out by the "Check
            // failed" prefix that CheckAsync writes.
            if (await CheckAsync(renewals) > 0)
            {
                AcmeService.SaveRenewals(renewals);
                problems.AddRange(renewals.Where(r => r.LastResult?.StartsWith("Check failed") == true)
                    .Select(r => $"Let's Encrypt {r.DomainsText}: {r.LastResult}"));
                return 1;
            }
        }

        var failures = 0;
        foreach (var def in renewals)
        {
            // Skipped only when at least 30 days remain: expiring in 31 days skips, in 29 days
            // renews. A null NotAfter counts as due, and force renews everything.
            if (!force && def.NotAfter is { } notAfter && notAfter - DateTime.Now >= TimeSpan.FromDays(RenewWithinDays))
            {
                Log.Info($"{def.DomainsText}: not due (expires {notAfter:d})");
                continue;
            }

            // Manual DNS needs a person to add the records. It is reported as a problem but not
            // counted as a failure, so it never changes the exit code.
            if (def.Challenge == AcmeChallengeType.Dns01Manual)
            {
                Log.Warn($"{def.DomainsText}: uses manual DNS, so it can't renew unattended. Renew it from the Let's Encrypt page.");
                def.LastRun = DateTime.Now;
                def.LastResult = "Due: manual DNS, renew from the app";
                problems.Add($"Let's Encrypt {def.DomainsText} is due but uses manual DNS, so it can't renew unattended. Renew it from the Let's Encrypt page.");
                continue;
            }

            // Each renewal has its own try, so one failure doesn't stop the rest.
            try
            {
                using var session = await ExchangeSession.ConnectAsync(def.ConnectServer);
                var certs = new CertificateService(session);
                var progress = new Progress<string>(m => Log.Info(m));

                await AcmeDeployer.IssueAndDeployAsync(certs, new AcmeService(), def, def.Challenge, progress);
                Log.Success($"{def.DomainsText}: renewed");
            }
            catch (Exception ex)
            {
                failures++;
                def.LastRun = DateTime.Now;
                def.LastResult = "Failed: " + ex.Message;
                Log.Error($"{def.DomainsText}: renewal failed: {ex.Message}");
                problems.Add($"Let's Encrypt renewal of {def.DomainsText} failed: {ex.Message}");
            }
        }

        // One save covers both successes and failures.
        AcmeService.SaveRenewals(renewals);
        return failures == 0 ? 0 : 1;
    }

    /// <summary>
    /// The painless test: exercises the pieces the real run relies on — Exchange reachable, the
    /// certificate being watched still in store, the Cloudflare token working — without asking an
    /// authority for anything, so it can be run as often as wanted.
    /// </summary>
    private static async Task<int> CheckAsync(List<AcmeRenewal> renewals)
    {
        // Results name the account, because a check passing as one account says nothing about
        // another.
        var who = WindowsIdentity.GetCurrent().Name;
        Log.Info("Checking what renewal needs, as " + who);

        var failures = 0;
        // Manual DNS renewals are skipped here because they never renew unattended.
        foreach (var def in renewals.Where(d => d.Challenge != AcmeChallengeType.Dns01Manual))
        {
            try
            {
                using var session = await ExchangeSession.ConnectAsync(def.ConnectServer);
                var certificates = await new CertificateService(session).GetCertificatesAsync(def.ConnectServer);

                // LastThumbprint is sliced below only when it matched a certificate in the store.
                var current = def.LastThumbprint is null
                    ? null : certificates.FirstOrDefault(c => c.Thumbprint.Equals(def.LastThumbprint, StringComparison.OrdinalIgnoreCase));

                Log.Info($"{def.DomainsText}: connected to {def.ConnectServer} and read {certificates.Count} certificate(s)"
                         + (current is null ? "" : $"; the current one ({def.LastThumbprint![..8]}…) is there"));

                var cloudflare = "";
                if (def.Challenge == AcmeChallengeType.Dns01Cloudflare)
                {
                    var zones = await CloudflareDns.FromSavedToken().VerifyAsync();
                    cloudflare = $", Cloudflare token works ({string.Join(", ", zones)})";
                    Log.Info($"{def.DomainsText}: the Cloudflare token works and can edit {string.Join(", ", zones)}");
                }

                def.LastRun = DateTime.Now;
                def.LastResult = $"Check passed {DateTime.Now:g} as {who}: Exchange OK{cloudflare}";
                Log.Success($"{def.DomainsText}: everything renewal needs works as {who}");
            }
            catch (Exception ex)
            {
                failures++;
                def.LastRun = DateTime.Now;
                def.LastResult = "Check failed as " + who + ": " + ex.Message;
                Log.Error($"{def.DomainsText}: check failed as {who}: {ex.Message}");
            }
        }

        return failures;
    }
}
