using System.Management.Automation;
using ExchangeCertManager.Helpers;
using ExchangeCertManager.Models;

namespace ExchangeCertManager.Services;

/// <summary>
/// Fixes for the things the health check flags. Apart from the Auth certificate, the fixes here change only the
/// configuration naming a certificate, never the certificate itself.
/// </summary>
public sealed class FixService(ExchangeSession session, CertificateService certs)
{
    public const string AuthSubject = "cn=Microsoft Exchange Server Auth Certificate";
    public const string AuthFriendlyName = "Microsoft Exchange Server Auth Certificate";

    /// <summary>
    /// Replaces the Auth certificate: creates the new one on the given server, deploys it to every other server,
    /// then names it as the Auth certificate, either at once or after the staging period.
    /// </summary>
    public async Task<string> RenewAuthCertificateAsync(string server, IReadOnlyList<ExchangeServerInfo> allServers, bool immediate,
                                                        IProgress<string>? progress = null)
    {
        progress?.Report($"Creating the new Auth certificate on {server}");

        // The key is exportable so the certificate can be deployed to the other servers below.
        // Services None leaves it bound to no service.
        var created = await session.InvokeAsync("New-ExchangeCertificate", new Dictionary<string, object?>
        {
            ["Server"] = server,
            ["KeySize"] = 2048,
            ["PrivateKeyExportable"] = true,
            ["SubjectName"] = AuthSubject,
            ["FriendlyName"] = AuthFriendlyName,
            ["DomainName"] = Array.Empty<string>(),   // overrides Exchange's default DNS subject alternative names
            ["Services"] = "None",
        });

        // The first non-empty thumbprint wins. If none comes back, nothing is deployed or
        // configured.
        string thumbprint = created.Select(o => o.Str("Thumbprint")).FirstOrDefault(t => t.Length > 0)
                            ?? throw new InvalidOperationException("Exchange didn't return the new certificate's thumbprint.");

        Log.Success($"New Auth certificate {thumbprint}");

        // This lists every server except the one that created the certificate, compared by name
        // ignoring case. Deployment finishes before Set-AuthConfig, so each server holds the
        // certificate before it is named.
        var others = allServers.Select(s => s.Name).Where(s => !s.Equals(server, StringComparison.OrdinalIgnoreCase)).ToList();
        if (others.Count > 0)
            await certs.DeployAsync(server, thumbprint, others, Array.Empty<string>(), progress);

        // Uses local time. When staged, a run at 10:00 on Monday takes effect at 11:00 on
        // Wednesday (49 hours later).
        DateTime effective = immediate ? DateTime.Now : DateTime.Now.Add(StagingDelay);

        progress?.Report(immediate ? "Making it the Auth certificate now" : "Staging it as the next Auth certificate");
        await session.InvokeAsync("Set-AuthConfig", new Dictionary<string, object?>
        {
            ["NewCertificateThumbprint"] = thumbprint,
            ["NewCertificateEffectiveDate"] = effective,
            ["Force"] = null,                         // bare switches: value null renders as just -Force, no :$true
            ["Confirm"] = false,
        });

        if (immediate)
        {
            // Applications keep the previous certificate until it is gone, so publish then clear it too.
            await session.InvokeAsync("Set-AuthConfig", new Dictionary<string, object?>
            {
                ["PublishCertificate"] = null,
                ["Force"] = null,
                ["Confirm"] = false,
            });
            await session.InvokeAsync("Set-AuthConfig", new Dictionary<string, object?>
            {
                ["ClearPreviousCertificate"] = null,
                ["Force"] = null,
                ["Confirm"] = false,
            });

            // Only the immediate path recycles here. After staging,
            // ClearPreviousAuthCertificateAsync recycles once the old certificate is cleared.
            await RecycleAuthAppPoolsAsync(allServers, progress);
        }
        else
        {
            Log.Info($"The new Auth certificate becomes active automatically from {effective:dd MMM yyyy HH:mm}");
        }

        return thumbprint;
    }

    public async Task ClearPreviousAuthCertificateAsync(IReadOnlyList<ExchangeServerInfo> allServers, IProgress<string>? progress = null)
    {
        progress?.Report("Clearing the previous Auth certificate");
        await session.InvokeAsync("Set-AuthConfig", new Dictionary<string, object?>
        {
            ["ClearPreviousCertificate"] = null,
            ["Force"] = null,
            ["Confirm"] = false,
        });
        await RecycleAuthAppPoolsAsync(allServers, progress);
    }

    /// <summary>
    /// Applications read the Auth certificate once, when their app pool starts -- so after the configuration names
    /// a new certificate, OWA/ECP keep serving the old one until that app pool is recycled. `iisreset` would do it
    /// too but restarts every site on the box; recycling just the two Exchange pools touches nothing else.
    /// Runs over a plain remote PowerShell session (WinRM).
    /// </summary>
    public async Task RecycleAuthAppPoolsAsync(IEnumerable<ExchangeServerInfo> servers, IProgress<string>? progress = null)
    {
        foreach (var info in servers)
        {
            // Connects by the FQDN, not the short Name used for the Exchange cmdlets.
            string server = info.Fqdn;
            progress?.Report($"Recycling the OWA and ECP app pools on {server}");
            // A failure on one server is only logged, along with the manual command. The loop goes
            // on, and the method doesn't throw for it.
            try
            {
                await ServerShell.RunAsync(server, session.Credential,
                    "Import-Module WebAdministration; " +
                    "Restart-WebAppPool MSExchangeOWAAppPool; " +
                    "Restart-WebAppPool MSExchangeECPAppPool");
                Log.Success($"Recycled MSExchangeOWAAppPool and MSExchangeECPAppPool on {server}");
            }
            catch (Exception e)
            {
                Log.Warn($"Couldn't recycle the app pools on {server} ({e.Message}). " +
                         $"On {server}, in an elevated PowerShell window, run: " +
                         $"Restart-WebAppPool MSExchangeOWAAppPool; Restart-WebAppPool MSExchangeECPAppPool");
            }
        }
    }

    // ===== connectors that name a certificate by subject =====

    /// <summary>`<I>` the issuer's distinguished name `<S>` the subject's -- the value Set-SendConnector/Set-ReceiveConnector accept.</summary>
    public static string TlsNameFor(CertificateGroup cert) => $"<I>{cert.Issuer}<S>{cert.Subject}";

    /// <summary>
    /// Only certificates that are not self-signed, not pending and have days left are considered;
    /// null is returned when none qualifies. An empty fix.Servers list drops the server
    /// restriction. Ties after the two preferences go to the latest NotAfter.
    /// </summary>
    public static CertificateGroup? PickConnectorCertificate(IEnumerable<CertificateGroup> inventory, HealthFix fix)
    {
        // The certificate the stale name already points at first (same subject -> different thumbprint), then anything
        // already used by SMTP, both restricted to the servers the connector lives on.
        string oldCn = CertificateGroup.SubjectCn(ParseSubject(fix.OldTlsName ?? ""));

        return inventory
            .Where(g => !g.IsSelfSigned && !g.IsPending && g.DaysLeft is > 0)
            .Where(g => fix.Servers.Count == 0 || fix.Servers.All(s => g.Installs.Any(i => i.Server.Equals(s, StringComparison.OrdinalIgnoreCase))))
            .OrderByDescending(g => oldCn.Length > 0 && g.CommonName.Equals(oldCn, StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(g => g.Installs.Any(i => i.Services.Contains("SMTP", StringComparison.OrdinalIgnoreCase)))
            .ThenByDescending(g => g.NotAfter)
            .FirstOrDefault();
    }

    public async Task UpdateConnectorAsync(HealthFix fix, CertificateGroup cert)
    {
        // Any type other than "Send" is treated as a Receive connector.
        string cmdlet = fix.ConnectorType == "Send" ? "Set-SendConnector" : "Set-ReceiveConnector";
        await session.InvokeAsync(cmdlet, new Dictionary<string, object?>
        {
            ["Identity"] = fix.ConnectorIdentity,
            ["TlsCertificateName"] = TlsNameFor(cert),
        });
        Log.Success($"{fix.ConnectorType} connector '{fix.ConnectorName}' now uses {cert.CommonName} ({cert.Thumbprint})");
    }

    /// <summary>
    /// Takes the text after the first "&lt;S&gt;", e.g. "&lt;I&gt;CN=Issuing
    /// CA&lt;S&gt;CN=mail.example.com" gives "CN=mail.example.com". Without "&lt;S&gt;", the whole
    /// string is taken as the subject.
    /// </summary>
    private static string ParseSubject(string tls)
    {
        int i = tls.IndexOf("<S>", StringComparison.OrdinalIgnoreCase);
        return i >= 0 ? tls[(i + 3)..] : tls;
    }

    /// <summary>How long a staged Auth certificate is left to reach every Exchange and Exchange-aware server.</summary>
    public static readonly TimeSpan StagingDelay = TimeSpan.FromHours(49);
}
