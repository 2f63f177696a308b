using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Certes;
using Certes.Acme;
using Certes.Acme.Resource;
using ExchangeCertManager.Models;

namespace ExchangeCertManager.Services;

/// <summary>A Let's Encrypt order, as far as the caller needs to know about it.</summary>
public sealed record AcmeIssueRequest(
    IReadOnlyList<string> Domains,
    string Email,
    bool Staging,
    AcmeChallengeType Challenge,
    IReadOnlyDictionary<string, string> Webroots);

/// <summary>Issues certificates from Let's Encrypt using the ACME protocol.</summary>
public sealed class AcmeService
{
    private static readonly string AcmeDir = Path.Combine(AppPaths.ProgramData, "acme");
    private static readonly string RenewalsFile = Path.Combine(AppPaths.ProgramData, "renewals.json");
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private const string ChallengeWebConfig =
        """
        <?xml version="1.0" encoding="UTF-8"?>
        <configuration>
          <system.webServer>
            <httpRedirect enabled="false" />
            <staticContent>
              <remove fileExtension="." />
              <mimeMap fileExtension="." mimeType="text/plain" />
            </staticContent>
            <handlers>
              <clear />
              <add name="StaticFile" path="*" verb="*" modules="StaticFileModule" resourceType="Either" requireAccess="Read" />
            </handlers>
            <security>
              <access sslFlags="None" />
            </security>
          </system.webServer>
        </configuration>
        """;

    /// <summary>Asks someone to add one TXT record per host and returns once they have.</summary>
    public Func<IReadOnlyList<(string host, string value)>, Task>? ConfirmDnsRecords { get; set; }

    /// <summary>
    /// The Cloudflare account to use. Left null, the DNS challenge uses the saved token.
    /// </summary>
    public CloudflareDns? Cloudflare { get; set; }

    /// <param name="progress">Status lines the GUI shows while this runs.</param>
    public async Task<(byte[] pfx, string password, DateTime expires)> IssueAsync(
        AcmeIssueRequest req,
        IProgress<string>? progress = null,
        CancellationToken ct = default)
    {
        // Checked first: Domains[0] further down relies on there being at least one name.
        if (req.Domains.Count == 0)
            throw new ArgumentException("Add at least one domain name.");

        // HTTP-01 can't validate wildcard names.
        if (req.Challenge == AcmeChallengeType.Http01
            && req.Domains.Any(d => d.StartsWith("*.", StringComparison.Ordinal)))
            throw new InvalidOperationException("Wildcard names need the DNS challenge.");

        // Staging is for testing without blowing through the real rate limits.
        var server = req.Staging ? WellKnownServers.LetsEncryptStagingV2 : WellKnownServers.LetsEncryptV2;

        progress?.Report("Opening Let's Encrypt account");
        // Reuses the saved account key for this server when one exists, so every order comes from
        // the same account.
        var acme = await GetContextAsync(server, req.Email);

        progress?.Report("Placing order");
        Log.Info($"ACME order for {string.Join(", ", req.Domains)}" + (req.Staging ? " (staging)" : ""));
        var order = await acme.NewOrder(req.Domains.ToList());
        // Authorizations still valid from an earlier order come back as Valid and are skipped
        // below without a new challenge.
        var auths = (await order.Authorizations()).ToList();

        // Files written into a wwwroot for the duration of a run. Each holds a one-time response for a
        // token Let's Encrypt issued to this account - delete them whether or not validation succeeded.
        var written = new List<string>();
        try
        {
            if (req.Challenge == AcmeChallengeType.Http01)
            {
                foreach (var authz in auths)
                {
                    var resource = await authz.Resource();
                    if (resource.Status == AuthorizationStatus.Valid) continue;
                    var challenge = await authz.Http();
                    // The response goes into every configured webroot, not only one tied to this
                    // name.
                    written.AddRange(WriteHttpChallenge(req.Webroots.Values, challenge.Token, challenge.KeyAuthz));
                    progress?.Report($"Validating {resource.Identifier.Value}");
                    await challenge.Validate();
                    // Each name is validated before the next file is written, so HTTP names are
                    // proven one at a time.
                    await WaitForValidAsync(authz, resource.Identifier.Value, ct);
                }
            }
            else
            {
                // DNS names are gathered first so all TXT records exist before any validation
                // starts.
                var pending = new List<(IAuthorizationContext authz, IChallengeContext chal, string host)>();
                var records = new List<(string name, string txt)>();
                foreach (var authz in auths)
                {
                    var resource = await authz.Resource();
                    if (resource.Status == AuthorizationStatus.Valid) continue;
                    var challenge = await authz.Dns();
                    var host = resource.Identifier.Value;
                    // The record value is the key-authorization digest from the account key, not
                    // the raw token.
                    records.Add(("_acme-challenge." + host, acme.AccountKey.DnsTxt(challenge.Token)));
                    pending.Add((authz, challenge, host));
                }

                // Holds only records actually created, so the finally block removes exactly those
                // even if an add fails midway.
                var added = new List<(string zoneId, string recordId, string name)>();
                try
                {
                    // With nothing pending, both branches are skipped and neither a Cloudflare
                    // token nor a confirmation is needed.
                    if (records.Count > 0 && req.Challenge == AcmeChallengeType.Dns01Cloudflare)
                    {
                        var cf = Cloudflare ?? CloudflareDns.FromSavedToken();
                        foreach (var (name, txt) in records)
                        {
                            progress?.Report($"Adding {name} in Cloudflare");
                            var (zoneId, recordId) = await cf.AddTxtAsync(name, txt, ct);
                            added.Add((zoneId, recordId, name));
                        }
                        // Wait until the records are visible before validating.
                        await CloudflareDns.WaitForRecordsAsync(records, progress, ct);
                    }
                    else if (records.Count > 0)
                    {
                        // DNS-01 content can't be served over HTTP, so someone has to add the records.
                        if (ConfirmDnsRecords is null)
                            throw new InvalidOperationException("The DNS challenge needs someone to add the records.");
                        progress?.Report("Waiting for DNS records");
                        // Validation starts as soon as this returns, so it must not return before
                        // the records are in.
                        await ConfirmDnsRecords(records);
                    }

                    foreach (var (authz, chal, host) in pending)
                    {
                        progress?.Report($"Validating {host}");
                        await chal.Validate();
                        await WaitForValidAsync(authz, host, ct);
                    }
                }
                finally
                {
                    // Remove the TXT records again so they don't linger in public DNS.
                    if (added.Count > 0)
                    {
                        // Resolved again the same way as when adding.
                        var cf = Cloudflare ?? CloudflareDns.FromSavedToken();
                        foreach (var (zoneId, recordId, name) in added)
                            await cf.RemoveAsync(zoneId, recordId, name);
                    }
                }
            }
        }
        finally
        {
            // Runs after either challenge path; the DNS path never adds to written, so the list is
            // empty there.
            foreach (var f in written)
            {
                try { File.Delete(f); }
                catch { /* left behind - it's a spent one-time response, and the content differs each run */ }
            }
        }

        progress?.Report("Issuing certificate");
        // A new RSA key for every certificate; it leaves this method only inside the PFX.
        var key = KeyFactory.NewKey(KeyAlgorithm.RS256);
        // The first non-wildcard name becomes the subject, falling back to the first name.
        var commonName = req.Domains.FirstOrDefault(d => !d.StartsWith("*.", StringComparison.Ordinal))
                         ?? req.Domains[0];
        var chain = await order.Generate(new CsrInfo { CommonName = commonName }, key);

        // Intermediates go into the same PFX as the leaf.
        using var leaf = X509Certificate2.CreateFromPem(chain.Certificate.ToPem().AsSpan(), key.ToPem().AsSpan());
        // Only the leaf carries the private key; issuers are added as public certificates.
        var coll = new X509Certificate2Collection(leaf);
        foreach (var issuer in chain.Issuers)
            coll.Add(X509Certificate2.CreateFromPem(issuer.ToPem().AsSpan()));

        // A fresh password rather than empty, so the PFX isn't left readable with a blank one.
        var password = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24));
        var pfx = coll.Export(X509ContentType.Pfx, password)
                  ?? throw new InvalidOperationException("Couldn't build the PFX.");

        Log.Success($"Let's Encrypt issued {commonName}, valid to {leaf.NotAfter:d}");
        // Nothing here stores the password, so the caller has to keep it with the PFX to open it
        // later.
        return (pfx, password, leaf.NotAfter);
    }

    private static async Task WaitForValidAsync(IAuthorizationContext authz, string host, CancellationToken ct)
    {
        // 30 polls two seconds apart: 30 × 2 s = 60 s of waiting, plus each status request, before
        // the timeout.
        for (var attempt = 0; attempt < 30; attempt++)
        {
            ct.ThrowIfCancellationRequested();
            var r = await authz.Resource();
            if (r.Status == AuthorizationStatus.Valid)
            {
                Log.Success($"Validated {host}");
                return;
            }
            if (r.Status == AuthorizationStatus.Invalid)
            {
                // Takes the first challenge error that has a detail, since other challenges on the
                // authorization may have none.
                var detail = r.Challenges?.Select(c => c.Error?.Detail).FirstOrDefault(d => !string.IsNullOrEmpty(d));
                throw new InvalidOperationException($"Let's Encrypt couldn't validate {host}: {detail ?? "no detail given"}");
            }
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
        throw new TimeoutException($"Validation of {host} didn't finish in time.");
    }

    // web.config lets IIS serve the extensionless token as text/plain, without redirects or an SSL requirement.
    private static IEnumerable<string> WriteHttpChallenge(IEnumerable<string> webroots, string token, string keyAuthz)
    {
        var files = new List<string>();
        // Distinct ignoring case, as Windows paths do, so a folder listed twice gets one file.
        foreach (var root in webroots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            var dir = Path.Combine(root, ".well-known", "acme-challenge");
            Directory.CreateDirectory(dir);
            var cfg = Path.Combine(dir, "web.config");
            // An existing web.config is left as it is, and the one written here isn't in the
            // returned list, so it stays after the run.
            if (!File.Exists(cfg))
                File.WriteAllText(cfg, ChallengeWebConfig);
            var file = Path.Combine(dir, token);
            // No BOM - the content has to match the token exactly.
            File.WriteAllText(file, keyAuthz, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            files.Add(file);
            Log.Info($"Challenge file written to {dir}");
        }
        return files;
    }

    /// <summary>
    /// Staging is told apart by "staging" in the server's host; any other server shares
    /// account.key.
    /// </summary>
    private static async Task<AcmeContext> GetContextAsync(Uri server, string email)
    {
        // Staging and production each get their own account key.
        var keyFile = Path.Combine(AcmeDir,
            server.Host.Contains("staging") ? "account-staging.key" : "account.key");

        // The folder has to exist with restricted access before the key file is read or written.
        EnsureSecureDirectory(AcmeDir);
        // A key file from another machine fails to decrypt under LocalMachine scope, and that
        // exception propagates.
        if (File.Exists(keyFile))
        {
            // ProtectedData, because a private key is not something to leave on disk in plain text.
            var pem = Encoding.UTF8.GetString(
                ProtectedData.Unprotect(File.ReadAllBytes(keyFile), null, DataProtectionScope.LocalMachine));
            var existing = new AcmeContext(server, KeyFactory.FromPem(pem));
            // Fetches the existing account so the context is bound to it before an order is
            // placed.
            await existing.Account();
            return existing;
        }

        var acme = new AcmeContext(server);
        // Agrees to the terms of service without asking.
        await acme.NewAccount(email, termsOfServiceAgreed: true);
        // LocalMachine, because the login that orders certificates can be a different person from the
        // one a scheduled run executes as.
        var protectedKey = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(acme.AccountKey.ToPem()), null, DataProtectionScope.LocalMachine);
        // Written only after registration succeeds, so a failed registration leaves no key file.
        File.WriteAllBytes(keyFile, protectedKey);
        Log.Success($"Created Let's Encrypt account for {email}");
        return acme;
    }

    /// <summary>Makes sure the folder exists, with access restricted by AppPaths.</summary>
    public static void EnsureSecureDirectory(string path) => AppPaths.EnsureSecureDirectory(path);

    // Stored separately from the GUI's settings so a scheduled task can read them unattended.
    // forSave is for callers that write the list back: an unreadable file throws for them, so it isn't
    // overwritten with what little they add.
    public static List<AcmeRenewal> LoadRenewals(bool forSave = false)
    {
        try
        {
            if (!File.Exists(RenewalsFile)) return new List<AcmeRenewal>();
            // A file holding the JSON literal null yields an empty list too.
            return JsonSerializer.Deserialize<List<AcmeRenewal>>(File.ReadAllText(RenewalsFile)) ?? new();
        }
        catch (Exception ex) when (!forSave)
        {
            // An unreadable file reads as no renewals instead of throwing.
            Log.Error($"Couldn't read {RenewalsFile}: {ex.Message}");
            return new List<AcmeRenewal>();
        }
    }

    public static void SaveRenewals(List<AcmeRenewal> renewals)
    {
        EnsureSecureDirectory(AppPaths.ProgramData);
        // Replaces the whole file with the list as given.
        File.WriteAllText(RenewalsFile, JsonSerializer.Serialize(renewals, JsonOptions));
    }

    public static void SaveRenewal(AcmeRenewal renewal)
    {
        // If the file can't be read this throws, and the file keeps the renewals it holds.
        var all = LoadRenewals(forSave: true);
        // Matches on Id or on the same set of names, order and case ignored: [b.com, A.com]
        // matches [a.com, b.com].
        var i = all.FindIndex(r => r.Id == renewal.Id || r.Domains.OrderBy(d => d)
            .SequenceEqual(renewal.Domains.OrderBy(d => d), StringComparer.OrdinalIgnoreCase));
        // The stored Id is kept, so a match by names replaces the entry without changing its Id.
        if (i >= 0) { renewal.Id = all[i].Id; all[i] = renewal; } else all.Add(renewal);
        SaveRenewals(all);
    }

    // The local drive's path only resolves when the command runs on the server itself.
    public static string DefaultWebroot(ExchangeServerInfo server)
        => string.Equals(Environment.MachineName, server.Name, StringComparison.OrdinalIgnoreCase)
            ? @"C:\inetpub\wwwroot"
            : $@"\\{server.Fqdn}\c$\inetpub\wwwroot";
}
