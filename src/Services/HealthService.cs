/*
 * Runs a read-only health check of an Exchange farm's certificates and returns the findings as a
 * sorted list of HealthItem records. RunAsync reads the certificate inventory once through
 * CertificateService. It then passes the same certificate groups and one shared items list through
 * each check in turn: expiry, the Auth certificate, per-server URL coverage and receive
 * connectors, send connectors, cross-server consistency and clutter. The checks add to that list
 * and return nothing, and some findings carry a HealthFix that describes a remedy. Connector
 * checks match a pinned TlsCertificateName to installed certificates by normalised issuer and
 * subject, and Covers does host-name matching for certificate names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ExchangeCertManager.Helpers;
using ExchangeCertManager.Models;
using static ExchangeCertManager.Helpers.PSObjectExtensions;

namespace ExchangeCertManager.Services;

/// <summary>
/// Checks a farm's certificates for the things that tend to go wrong.
/// Read-only throughout.
/// </summary>
public sealed class HealthService
{
    /// <summary>
    /// Used directly only for the connector cmdlets; inventory, Auth config and host names all come
    /// through _certs.
    /// </summary>
    private readonly ExchangeSession _session;
    private readonly CertificateService _certs;

    public HealthService(ExchangeSession session, CertificateService certs)
    {
        _session = session;
        _certs = certs;
    }

    public async Task<List<HealthItem>> RunAsync(IReadOnlyList<ExchangeServerInfo> servers, IProgress<string>? progress = null)
    {
        // The single list every check appends to; nothing is returned from the individual checks.
        var items = new List<HealthItem>();

        progress?.Report("Reading certificates");
        // Inventory is read once here; groups are reused by every later check, and failed holds
        // the names of servers that couldn't be read.
        var (groups, failed) = await _certs.GetInventoryAsync(servers);
        // Each unreadable server becomes its own Error item, and the Where filters below keep it
        // out of the per-server checks.
        foreach (var name in failed)
        {
            items.Add(new HealthItem(HealthSeverity.Error, "Connectivity", name,
                "Couldn't read certificates", "Check the server is up and you have Organization Management rights."));
        }

        // Works purely on the inventory already read, so no progress message or server call is
        // needed.
        CheckExpiry(groups, items);

        progress?.Report("Checking the Exchange Auth certificate");
        // Unreadable servers are left out, so they aren't reported as missing the Auth certificate.
        await CheckAuthCertificateAsync(groups, servers.Where(s => !failed.Contains(s.Name)).ToList(), items);

        // Each server's certificate needs to cover what clients and mail flow use.
        foreach (var server in servers.Where(s => !failed.Contains(s.Name)))
        {
            progress?.Report($"Checking URLs on {server.Name}");
            // The URL and receive connector checks run one server at a time, in the order the
            // servers were passed in.
            await CheckHostnameCoverageAsync(server, groups, items);

            progress?.Report($"Checking connectors on {server.Name}");
            await CheckReceiveConnectorsAsync(server, groups, items);
        }

        progress?.Report("Checking send connectors");
        // Runs once for the organisation, not per server, because send connectors are read without
        // a server filter.
        await CheckSendConnectorsAsync(groups, items);

        // Only readable servers are compared, so an unreadable server isn't reported as missing
        // every certificate.
        CheckConsistency(groups, servers.Where(s => !failed.Contains(s.Name)).ToList(), items);
        CheckClutter(groups, items);

        // Only Warning and above suppress the summary; a run that produced only Ok and Info items,
        // such as clean-up notes, still gets "No problems found".
        if (!items.Any(i => i.Severity >= HealthSeverity.Warning))
        {
            items.Insert(0, new HealthItem(HealthSeverity.Ok, "Summary", "",
                "No problems found", $"{groups.Count} certificates checked across {servers.Count} servers."));
        }

        // Final order is highest severity first, then Area, then Server, so the Insert(0) above
        // does not fix the summary's final position.
        return items.OrderByDescending(i => i.Severity).ThenBy(i => i.Area).ThenBy(i => i.Server).ToList();
    }

    // ---- Checks ------------------------------------------------------------

    private static void CheckExpiry(List<CertificateGroup> groups, List<HealthItem> items)
    {
        // Pending requests and certificates with neither services nor the Auth role are skipped;
        // expired unused ones are reported by CheckClutter instead.
        foreach (var g in groups.Where(g => !g.IsPending && (g.HasServices || g.IsAuthCertificate)))
        {
            // The Auth certificate gets its own check below, which also reports days left and the next-cert state.
            if (g.IsAuthCertificate) continue;
            // Expiry is measured from DaysLeft only; a certificate without it produces no item
            // here.
            if (g.DaysLeft is not int days) continue; // no expiry reported
            var where = g.ServicesText;

            // Thresholds: days -5 gives "Expired 5 days ago", 29 is still an Error, 45 is a
            // Warning, and 60 or more adds nothing.
            if (days < 0)
            {
                items.Add(new HealthItem(HealthSeverity.Error, "Expiry", g.ServersText,
                    $"{g.CommonName} has expired", $"Expired {-days} days ago and is still assigned ({where}). Renew it and deploy the replacement."));
            }
            else if (days < 30)
            {
                items.Add(new HealthItem(HealthSeverity.Error, "Expiry", g.ServersText,
                    $"{g.CommonName} expires in {days} days", $"Assigned to {where}. Renew now."));
            }
            else if (days < 60)
            {
                items.Add(new HealthItem(HealthSeverity.Warning, "Expiry", g.ServersText,
                    $"{g.CommonName} expires in {days} days", $"Assigned to {where}. Plan the renewal."));
            }
        }
    }

    /// <summary>
    /// The Exchange Auth certificate is the big one: Get-AuthConfig points at a single thumbprint, hybrid
    /// free/busy and OWA/ECP sign-in depend on it, and it has to exist on every Mailbox
    /// server. Expiry is an error, and a warning from 60 days out.
    /// </summary>
    private async Task CheckAuthCertificateAsync(List<CertificateGroup> groups, IReadOnlyList<ExchangeServerInfo> servers, List<HealthItem> items)
    {
        // Returns the configured thumbprint, the staged next thumbprint and the date the next one
        // takes effect; either of the last two may be null.
        var (current, next, nextEffective) = await _certs.GetAuthConfigAsync();
        var previous = await _certs.GetPreviousAuthThumbprintAsync();

        // Returning here also skips the previous-certificate note at the end of the method.
        if (string.IsNullOrEmpty(current))
        {
            items.Add(new HealthItem(HealthSeverity.Warning, "Auth certificate", "",
                "No Exchange Auth certificate is configured",
                "Hybrid, OWA/ECP sign-in and OAuth depend on it. Create one now: it's made on one server, copied to the others and set as the Auth certificate.")
            { Fix = new HealthFix(HealthFixKind.RenewAuthCertificate, "Create it…") });
            return;
        }

        // Matched case-insensitively against groups from readable servers only, so a certificate
        // held only by an unreadable server counts as not installed.
        var group = groups.FirstOrDefault(g => g.Thumbprint.Equals(current, StringComparison.OrdinalIgnoreCase));
        if (group == null)
        {
            items.Add(new HealthItem(HealthSeverity.Error, "Auth certificate", "",
                "The Auth certificate isn't installed on any server",
                $"Get-AuthConfig points at {current}, which none of the checked servers have. Create a new one to replace it.")
            { Fix = new HealthFix(HealthFixKind.RenewAuthCertificate, "Create a new one…") });
            return;
        }
        else
        {
            // Lists the passed servers that have no install of this thumbprint; the fix carries
            // exactly these names.
            var missing = servers.Select(s => s.Name).Where(n => !group.Installs.Any(i => i.Server.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
            if (missing.Count > 0)
            {
                items.Add(new HealthItem(HealthSeverity.Error, "Auth certificate", string.Join(", ", missing),
                    "Auth certificate missing on some servers",
                    "Every Mailbox server needs the Auth certificate. Copy it across (no services are assigned).")
                { Fix = new HealthFix(HealthFixKind.DeployAuthCertificate, "Copy to servers…") { Thumbprint = group.Thumbprint, Servers = missing } });
            }

            // A missing DaysLeft becomes 999, which falls into the Ok branch as "valid for 999
            // days".
            var days = group.DaysLeft ?? 999;
            // With next set and nextEffective null this reads "Next certificate X is staged.";
            // with a date it appends " for" and the short date.
            var nextText = next is null ? "No next certificate is staged." : $"Next certificate {next} is staged{(nextEffective is null ? "" : $" for {nextEffective:d}")}.";
            // A Renew fix is only attached when nothing is staged; with a next certificate
            // pending, the expiry items carry no fix.
            var renewFix = next is null ? new HealthFix(HealthFixKind.RenewAuthCertificate, "Renew…") : null;

            // Negative days is an Error, 0 to 59 a Warning, and 60 or more an Ok item that still
            // reports the staged state.
            if (days < 0)
                items.Add(new HealthItem(HealthSeverity.Error, "Auth certificate", "",
                    "The Exchange Auth certificate has expired",
                    $"Hybrid free/busy, OWA sign-in and OAuth will fail until it's replaced. Renew it now, then run the Hybrid Configuration Wizard if you're hybrid. {nextText}") { Fix = renewFix });
            else if (days < 60)
                items.Add(new HealthItem(HealthSeverity.Warning, "Auth certificate", "",
                    $"The Exchange Auth certificate expires in {days} days",
                    $"Renew it before it expires; staged renewal takes 49 hours to go live. Re-run the Hybrid Configuration Wizard afterwards if you're hybrid. {nextText}") { Fix = renewFix });
            else
                items.Add(new HealthItem(HealthSeverity.Ok, "Auth certificate", "",
                    $"Exchange Auth certificate valid for {days} days", nextText));
        }

        // The previous certificate lingering after a completed renewal is harmless but untidy.
        if (!string.IsNullOrEmpty(previous) && next is null)
        {
            // Reached only when the current certificate exists and is installed, and only when no
            // next certificate is staged.
            items.Add(new HealthItem(HealthSeverity.Info, "Auth certificate", "",
                "The previous Auth certificate is still listed",
                $"Get-AuthConfig still references the previous certificate {previous}. Once the new one has been active for a while, clear it.")
            { Fix = new HealthFix(HealthFixKind.ClearPreviousAuthCertificate, "Clear previous…") });
        }
    }

    /// <summary>
    /// Every host name a server's virtual directories answer on has to be on its IIS certificate.
    /// </summary>
    private async Task CheckHostnameCoverageAsync(ExchangeServerInfo server, List<CertificateGroup> groups, List<HealthItem> items)
    {
        // Takes the first CA-issued group installed on this server whose Services text contains
        // "IIS", compared case-insensitively.
        var iisCert = groups.FirstOrDefault(g => !g.IsSelfSigned && g.Installs.Any(i =>
            i.Server.Equals(server.Name, StringComparison.OrdinalIgnoreCase) &&
            i.Services.Contains("IIS", StringComparison.OrdinalIgnoreCase)));
        if (iisCert == null)
        {
            items.Add(new HealthItem(HealthSeverity.Error, "Client access", server.Name,
                "No CA-issued certificate is assigned to IIS", "Clients will get certificate warnings. Assign a public or internal CA certificate to IIS."));
            return;
        }

        var hosts = await _certs.GetClientHostnamesAsync(server.Name);
        // Each configured host is tested against the certificate's Domains with Covers, so
        // wildcards count.
        var missing = hosts.Where(h => !Covers(iisCert.Domains, h)).ToList();
        if (missing.Count > 0)
        {
            items.Add(new HealthItem(HealthSeverity.Error, "Client access", server.Name,
                $"{iisCert.CommonName} doesn't cover all configured URLs",
                $"Not on the certificate: {string.Join(", ", missing)}. Either add these names at renewal or change the virtual directory URLs."));
        }
        else if (hosts.Count > 0)
        {
            // When the server reports no host names at all, neither branch adds an item.
            items.Add(new HealthItem(HealthSeverity.Ok, "Client access", server.Name,
                "Certificate covers every configured URL", $"{iisCert.CommonName} covers {string.Join(", ", hosts)}."));
        }
    }

    private async Task CheckReceiveConnectorsAsync(ExchangeServerInfo server, List<CertificateGroup> groups, List<HealthItem> items)
    {
        // Receive connectors keep TlsCertificateName per server, so only this server's certificates count.
        try
        {
            // Filtered by server because receive connectors are per-server objects.
            var connectors = await _session.InvokeAsync("Get-ReceiveConnector", new Dictionary<string, object?> { ["Server"] = server.Name });
            foreach (var c in connectors)
            {
                var tls = c.Str("TlsCertificateName");
                // Connectors that don't pin a certificate are skipped without a finding.
                if (tls.Length == 0) continue; // nothing pinned
                // Candidates are limited to groups installed on this server, so a match installed
                // only elsewhere counts as missing.
                var local = groups.Where(g => g.Installs.Any(i => i.Server.Equals(server.Name, StringComparison.OrdinalIgnoreCase))).ToList();
                CheckPinnedCertificate("Receive", c.Str("Name"), c.Str("Identity"), new[] { server.Name }, tls, local, items);
            }
        }
        catch (Exception ex)
        {
            // A failure is logged and reported as a Warning for this server only; the other
            // servers and checks still run.
            Log.Warn($"Get-ReceiveConnector on {server.Name}: {ex.Message}");
            items.Add(new HealthItem(HealthSeverity.Warning, "Mail flow", server.Name, "Couldn't read the receive connectors", ex.Message));
        }
    }

    private async Task CheckSendConnectorsAsync(List<CertificateGroup> groups, List<HealthItem> items)
    {
        try
        {
            var connectors = await _session.InvokeAsync("Get-SendConnector");
            foreach (var c in connectors)
            {
                var tls = c.Str("TlsCertificateName");
                if (tls.Length == 0) continue;
                // A send connector can run on several source servers, so it is matched against
                // every group rather than one server's set.
                var servers = c.List("SourceTransportServers");
                // Identity falls back to Name when it is empty, so the fix always has something to
                // target.
                CheckPinnedCertificate("Send", c.Str("Name"), c.Str("Identity") is { Length: > 0 } s ? s : c.Str("Name"), servers, tls, groups, items);
            }
        }
        catch (Exception ex)
        {
            Log.Warn($"Get-SendConnector: {ex.Message}");
            items.Add(new HealthItem(HealthSeverity.Warning, "Mail flow", "", "Couldn't read the send connectors", ex.Message));
        }
    }

    private static void CheckPinnedCertificate(string type, string name, string identity, IReadOnlyList<string> servers, string tls,
        List<CertificateGroup> candidates, List<HealthItem> items)
    {
        var where = $"{type} connector '{name}'";
        var serversText = string.Join(", ", servers);
        // Built before any matching so both findings can share it; the not-installed Error always
        // carries it, the expiry Warning only when a replacement is recommended.
        var fixable = new HealthFix(HealthFixKind.UpdateConnectorCertificate, "Update connector…")
        {
            ConnectorType = type, ConnectorIdentity = identity, ConnectorName = name, OldTlsName = tls, Servers = servers
        };

        var (issuer, subject) = ParseTlsName(tls);
        // Matched by normalised issuer and subject, not thumbprint, so a renewed certificate with
        // the same issuer and subject still satisfies the connector; pending requests never match.
        var matches = candidates.Where(g => !g.IsPending &&
            Normalise(g.Issuer) == Normalise(issuer) && Normalise(g.Subject) == Normalise(subject)).ToList();

        if (matches.Count == 0)
        {
            // Reported against the connector's servers, so the send connector findings list every
            // source transport server.
            items.Add(new HealthItem(HealthSeverity.Error, "Mail flow", serversText,
                $"{where} points at a certificate that isn't installed",
                $"TlsCertificateName is {tls}. Point it at the current certificate. Hybrid connectors are the usual culprit.") { Fix = fixable });
            return;
        }

        // The longest-lasting match counts as the one in use. When it expires within 30 days, recommend
        // repointing only if a different installed certificate lasts longer.
        var current = matches.OrderByDescending(m => m.NotAfter).First();
        // A connector whose matched certificate lasts 30 days or more, or reports no DaysLeft,
        // produces no item at all.
        if (current.DaysLeft is int d && d < 30)
        {
            var better = FixService.PickConnectorCertificate(candidates, fixable);
            // Recommends repointing only when the pick is a different thumbprint and both expiry
            // dates are known with the pick's later; e.g. current to March and pick to next year
            // recommends it, an equal date does not.
            var recommend = better != null && !better.Thumbprint.Equals(current.Thumbprint, StringComparison.OrdinalIgnoreCase)
                            && better.NotAfter is DateTime bn && current.NotAfter is DateTime cn && bn > cn;
            items.Add(new HealthItem(HealthSeverity.Warning, "Mail flow", serversText,
                $"{where} uses a certificate expiring in {current.DaysLeft} days",
                recommend ? $"{better!.CommonName}, valid to {better.NotAfter:d}, is already installed. Point the connector at it."
                          : "When you renew, keep the same issuer and subject, or update TlsCertificateName straight after.") { Fix = recommend ? fixable : null });
        }
    }

    /// <summary>Splits a &lt;I&gt;issuerDN&lt;S&gt;subjectDN string into its parts. &lt;I&gt; comes first, then &lt;S&gt;.</summary>
    private static (string Issuer, string Subject) ParseTlsName(string tls)
    {
        // Tags are found case-insensitively, so "<i>" and "<s>" work too.
        var i = tls.IndexOf("<I>", StringComparison.OrdinalIgnoreCase);
        var s = tls.IndexOf("<S>", StringComparison.OrdinalIgnoreCase);
        // With a tag missing or out of order the issuer is empty and the whole string is used as
        // the subject.
        if (i < 0 || s < 0 || s < i) return ("", tls);
        // For "<I>CN=CA<S>CN=mail", i is 0 and s is 8, so the issuer is Substring(3, 5) = "CN=CA"
        // and the subject is "CN=mail".
        return (tls.Substring(i + 3, s - i - 3), tls.Substring(s + 3));
    }

    /// <summary>DN comparison ignoring case and the spacing after commas.</summary>
    private static string Normalise(string dn) => string.Join(",", dn.Split(',').Select(p => p.Trim().ToLowerInvariant()).Where(p => p.Length > 0));

    private static void CheckConsistency(List<CertificateGroup> groups, List<ExchangeServerInfo> servers, List<HealthItem> items)
    {
        // With fewer than two readable servers there is nothing to compare across.
        if (servers.Count < 2) return;
        // Services certificates that exist somewhere, to find the ones missing from individual servers.
        foreach (var g in groups.Where(g => !g.IsSelfSigned && !g.IsPending && g.HasServices && !g.IsAuthCertificate))
        {
            // Any readable server without an install of the group is listed, and all of them go
            // into one Warning per certificate.
            var missing = servers.Where(s => !g.Installs.Any(i => i.Server.Equals(s.Name, StringComparison.OrdinalIgnoreCase))).Select(s => s.Name).ToList();
            if (missing.Count > 0)
            {
                items.Add(new HealthItem(HealthSeverity.Warning, "Consistency", string.Join(", ", missing),
                    $"{g.CommonName} isn't on every server",
                    "Behind a load balancer, clients hitting these servers get a different certificate. Use Deploy to copy it across."));
            }
        }
    }

    /// <summary>
    /// Both loops only add Info items, so clean-up findings never suppress the "No problems found"
    /// summary.
    /// </summary>
    private static void CheckClutter(List<CertificateGroup> groups, List<HealthItem> items)
    {
        // Expired certificates with nothing assigned.
        foreach (var g in groups.Where(g => !g.IsPending && !g.HasServices && !g.IsAuthCertificate && g.DaysLeft is int d && d < 0))
        {
            items.Add(new HealthItem(HealthSeverity.Info, "Clean-up", g.ServersText,
                "Expired, unused: " + g.CommonName, $"Thumbprint {g.Thumbprint}. Safe to remove once you've checked nothing references it."));
        }
        // Pending installs are counted per server across all groups; two pending requests on one
        // server give one item reading "2 pending request(s)".
        foreach (var pending in groups.SelectMany(g => g.Installs).Where(i => i.IsPending).GroupBy(i => i.Server))
        {
            items.Add(new HealthItem(HealthSeverity.Info, "Clean-up", pending.Key,
                $"{pending.Count()} pending request(s)", "Complete them with the CA response, or remove them if they were abandoned."));
        }
    }

    /// <summary>Exact names case-insensitively, or a wildcard covering exactly one label
    /// (api.contoso.com against *.contoso.com).</summary>
    public static bool Covers(IEnumerable<string> sans, string host)
    {
        // The first matching SAN wins; an empty list returns false.
        foreach (var san in sans)
        {
            if (san.Equals(host, StringComparison.OrdinalIgnoreCase)) return true;
            // Only a leading "*." counts as a wildcard, checked ordinally, so "*contoso.com" is
            // compared only as an exact name.
            if (san.StartsWith("*.", StringComparison.Ordinal))
            {
                var suffix = san[1..]; // ".contoso.com"
                if (host.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    var before = host[..^suffix.Length];
                    // For api.contoso.com the part before ".contoso.com" is "api", which has no
                    // dot, so it matches; a.b.contoso.com leaves "a.b" and fails, and
                    // ".contoso.com" itself fails the length test.
                    if (!before.Contains('.') && host.Length > suffix.Length) return true;
                }
            }
        }
        return false;
    }
}
