using ExchangeCertManager.Models;

namespace ExchangeCertManager.Services;

/// <summary>
/// The whole job once someone's asked for a certificate: issue it, import it onto every server the
/// renewal names, point the services at it, retire the old one, and write the outcome into the renewal.
/// </summary>
public static class AcmeDeployer
{
    /// <summary>Returns the thumbprint of the new certificate.</summary>
    public static async Task<string> IssueAndDeployAsync(
        CertificateService certs, AcmeService acme, AcmeRenewal def, AcmeChallengeType challenge,
        IProgress<string>? progress = null, CancellationToken ct = default)
    {
        var request = new AcmeIssueRequest(def.Domains, def.Email, def.Staging, challenge, def.Webroots);
        var (pfx, password, notAfter) = await acme.IssueAsync(request, progress, ct);
        var secure = CertificateService.ToSecure(password);
        // Uses the first domain, so Domains must hold at least one entry or this throws.
        var friendly = $"Let's Encrypt {def.Domains[0]} {DateTime.Now:yyyy-MM-dd}";

        // Every server imports the same PFX, so the thumbprint kept from the last import stands
        // for all of them. With no servers, null is stored and returned.
        string? thumbprint = null;
        foreach (var server in def.Servers)
        {
            progress?.Report($"Importing on {server}");
            thumbprint = await certs.ImportPfxAsync(server, pfx, secure, friendly);

            progress?.Report($"Assigning {string.Join(", ", def.Services)} on {server}");
            await certs.EnableAsync(server, thumbprint, def.Services);
        }

        // The old certificate is retired only when retiring is on, a previous thumbprint exists
        // and it differs from the new one.
        if (def.RemoveOldCertificate
            && def.LastThumbprint is { Length: > 0 } old
            && !old.Equals(thumbprint, StringComparison.OrdinalIgnoreCase))
        {
            var (manager, authority, _) = await certs.GetAuthConfigAsync();
            // A certificate that GetAuthConfigAsync reports for auth is never removed, even with
            // retiring on.
            if (!old.Equals(manager, StringComparison.OrdinalIgnoreCase)
                && !old.Equals(authority, StringComparison.OrdinalIgnoreCase))
            {
                // Removal failures only warn, one server at a time, so the new certificate is
                // still recorded.
                foreach (var server in def.Servers)
                    try { progress?.Report($"Removing the previous certificate on {server}"); await certs.RemoveAsync(server, old); }
                    catch (Exception ex) { Log.Warn($"Couldn't remove old certificate {old} on {server}: {ex.Message}"); }
            }
        }

        // These changes are made in memory only; the caller saves them.
        def.LastThumbprint = thumbprint;
        def.NotAfter = notAfter;
        def.LastRun = DateTime.Now;
        def.LastResult = "Issued " + thumbprint;

        return thumbprint!;
    }
}
