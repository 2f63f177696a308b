using System.Management.Automation;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using ExchangeCertManager.Helpers;
using ExchangeCertManager.Models;

namespace ExchangeCertManager.Services;

/// <summary>Certificates, and the whole CSR round-trip.</summary>
public sealed class CertificateService
{
    public static readonly string[] AllServices = ["IIS", "SMTP", "IMAP", "POP"];

    private readonly ExchangeSession _session;

    public CertificateService(ExchangeSession session) => _session = session;

    public async Task<List<ExchangeServerInfo>> GetServersAsync()
    {
        var output = await _session.InvokeAsync("Get-ExchangeServer", null, wrapErrors: false);
        // Edge Transport servers are excluded from the list.
        return output.Where(o => !o.Bool("IsEdgeServer"))
                     .Select(ExchangeServerInfo.From)
                     .OrderBy(s => s.Name)
                     .ToList();
    }

    public async Task<List<ServerCertificate>> GetCertificatesAsync(string server)
    {
        IReadOnlyList<PSObject> results;
        try
        {
            results = await _session.InvokeAsync("Get-ExchangeCertificate",
                new() { ["Server"] = server }, wrapErrors: false, properties: CertificateProperties);
        }
        catch (ExchangeCommandException ex) when (ex.Message.Contains("Select-Object", StringComparison.OrdinalIgnoreCase))
        {
            // Some builds can't project the result set; read the object whole instead
            results = await _session.InvokeAsync("Get-ExchangeCertificate",
                new() { ["Server"] = server });
        }

        var certificates = results.Select(o => ServerCertificate.From(server, o)).ToList();

        // Certificates without a thumbprint can't be addressed by anything downstream,
        // so they are logged and left out here.
        if (certificates.Any(c => c.Thumbprint.Length == 0))
        {
            // The raw object is searched because its type names and property names show what the
            // projection failed to map.
            var first = results.First(o => o.Str("Thumbprint").Length == 0);
            Log.Warn($"Get-ExchangeCertificate on {server} returned a certificate without a thumbprint " +
                     $"(type {string.Join(" / ", first.TypeNames.Take(2))}; properties {string.Join(", ", first.Properties.Select(p => p.Name).Take(20))}). It's left out.");
            certificates.RemoveAll(c => c.Thumbprint.Length == 0);
        }

        return certificates;
    }

    private static readonly string[] CertificateProperties =
    [
        "Thumbprint", "Subject", "Issuer", "FriendlyName", "NotBefore", "NotAfter",
        "CertificateDomains", "Services", "Status", "IsSelfSigned", "HasPrivateKey",
        "PrivateKeyExportable"
    ];

    /// <summary>All certificates across the listed servers, grouped by thumbprint, plus the
    /// servers that couldn't be read.</summary>
    public async Task<(List<CertificateGroup> Groups, List<string> Failed)> GetInventoryAsync(
        IEnumerable<ExchangeServerInfo> servers)
    {
        var all = new List<ServerCertificate>();
        var failed = new List<string>();

        foreach (var server in servers)
        {
            // One unreachable server doesn't stop the inventory; its name is returned so the
            // caller can report it.
            try { all.AddRange(await GetCertificatesAsync(server.Name)); }
            catch (Exception ex) { failed.Add(server.Name); Log.Error($"Couldn't read certificates on {server.Name}: {ex.Message}"); }
        }

        // If the Auth configuration can't be read, both thumbprints are null and no group is
        // marked as Auth.
        var auth = await GetAuthConfigAsync();

        // Thumbprints are grouped case-insensitively, so the same certificate reported in
        // different case on two servers forms one group.
        var groups = all.GroupBy(c => c.Thumbprint, StringComparer.OrdinalIgnoreCase)
            .Select(g => new CertificateGroup
            {
                Thumbprint = g.Key,
                Installs = g.OrderBy(i => i.Server).ToList(),
                // Either the current or the next Auth thumbprint marks the group, on every
                // server it's installed on.
                IsAuthCertificate = auth.Current?.Equals(g.Key, StringComparison.OrdinalIgnoreCase) == true
                                 || auth.Next?.Equals(g.Key, StringComparison.OrdinalIgnoreCase) == true
            })
            .OrderBy(g => g.IsPending).ThenBy(g => g.IsSelfSigned).ThenBy(g => g.NotAfter)
            .ToList();

        return (groups, failed);
    }

    /// <summary>The current and next Auth certificate thumbprints, and when the next one takes effect.</summary>
    public async Task<(string? Current, string? Next, DateTime? NextEffective)> GetAuthConfigAsync()
    {
        try
        {
            var auth = (await _session.InvokeAsync("Get-AuthConfig")).FirstOrDefault();
            if (auth is null) return (null, null, null);
            var next = auth.Str("NextCertificateThumbprint");
            // An empty next thumbprint becomes null, so callers test only for null.
            return (auth.Str("CurrentCertificateThumbprint"), string.IsNullOrEmpty(next) ? null : next,
                    auth.Date("NextCertificateEffectiveDate"));
        }
        catch (Exception ex)
        {
            Log.Warn($"Couldn't read the Exchange Auth configuration: {ex.Message}");
            return (null, null, null);
        }
    }

    /// <summary>The thumbprint the previous rollover replaced.</summary>
    public async Task<string?> GetPreviousAuthThumbprintAsync()
    {
        try
        {
            var auth = (await _session.InvokeAsync("Get-AuthConfig")).FirstOrDefault();
            var previous = auth?.Str("PreviousCertificateThumbprint");
            return string.IsNullOrEmpty(previous) ? null : previous;
        }
        catch { return null; }
    }

    // ---- hostnames ----

    /// <summary>Every hostname the server answers for, for pre-filling the Subject Alternative
    /// Names. Gathered across the client-facing services rather than a single one.</summary>
    public async Task<SortedSet<string>> GetClientHostnamesAsync(string server)
    {
        // Case-insensitive, so host names that differ only in case appear once, in sorted order.
        var hosts = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

        var sources = new[]
        {
            "Get-OwaVirtualDirectory", "Get-EcpVirtualDirectory", "Get-WebServicesVirtualDirectory",
            "Get-ActiveSyncVirtualDirectory", "Get-OabVirtualDirectory", "Get-MapiVirtualDirectory"
        };

        foreach (var cmd in sources)
        {
            // Each source is tried on its own, so one failing cmdlet still leaves the hosts from
            // the others.
            try
            {
                var results = await _session.InvokeAsync(cmd, new() { ["Server"] = server, ["ADPropertiesOnly"] = null });
                foreach (var o in results)
                {
                    AddHost(hosts, o.Host("InternalUrl"));
                    AddHost(hosts, o.Host("ExternalUrl"));
                }
            }
            catch (Exception ex) { Log.Warn($"{cmd} on {server}: {ex.Message}"); }
        }

        try
        {
            var results = await _session.InvokeAsync("Get-OutlookAnywhere", new() { ["Server"] = server, ["ADPropertiesOnly"] = null });
            foreach (var o in results)
            {
                AddHost(hosts, o.Host("InternalHostname"));
                AddHost(hosts, o.Host("ExternalHostname"));
            }
        }
        catch (Exception ex) { Log.Warn($"Get-OutlookAnywhere on {server}: {ex.Message}"); }

        try
        {
            var results = await _session.InvokeAsync("Get-ClientAccessService", new() { ["Identity"] = server });
            foreach (var o in results) AddHost(hosts, o.Host("AutoDiscoverServiceInternalUri"));
        }
        catch (Exception ex) { Log.Warn($"Get-ClientAccessService on {server}: {ex.Message}"); }

        return hosts;
    }

    /// <summary>The organisation's own domains, default first. Used to suggest SAN entries.
    /// Wildcard entries are left out - they don't belong in a SAN list.</summary>
    public async Task<List<string>> GetAcceptedDomainsAsync()
    {
        try
        {
            return (await _session.InvokeAsync("Get-AcceptedDomain"))
                   .OrderByDescending(o => o.Str("Default").Equals("True", StringComparison.OrdinalIgnoreCase))
                   .Select(o => o.Str("DomainName"))
                   .Where(d => d.Length > 0 && !d.Contains('*'))
                   .ToList();
        }
        catch (Exception ex)
        {
            Log.Warn($"Get-AcceptedDomain: {ex.Message}");
            return [];
        }
    }

    private static void AddHost(ISet<string> set, string? host)
    {
        // Null or blank hosts, e.g. from an unset URL, are skipped.
        if (!string.IsNullOrWhiteSpace(host)) set.Add(host);
    }

    // ---- request / complete / import / export / remove ----

    /// <summary>Returns the request as PEM, ready to hand to a CA.</summary>
    public async Task<string> NewRequestAsync(CsrRequest r)
    {
        // The common name is prepended after the blank filter, and Distinct keeps the first
        // occurrence, so the CN always leads the SAN list and case-only duplicates are dropped.
        var domains = r.Domains.Select(d => d.Trim()).Where(d => d.Length > 0)
            .Prepend(r.CommonName.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

        var subject = BuildSubject(r);

        var output = await _session.InvokeAsync("New-ExchangeCertificate", new()
        {
            ["Server"] = r.Server,
            ["GenerateRequest"] = null,                 // switch parameter
            ["SubjectName"] = subject,
            ["DomainName"] = domains,
            ["FriendlyName"] = r.FriendlyName,
            ["KeySize"] = r.KeySize,
            ["PrivateKeyExportable"] = true
        }, wrapErrors: false);

        // Exchange may return the request as base64 without headers. The CA wants PEM, so it
        // gets wrapped up with the request header and footer.
        var text = string.Concat(output.Select(o => o.BaseObject?.ToString()));
        // Empty output means there is no request to return, so this throws rather than handing
        // back empty PEM.
        if (string.IsNullOrWhiteSpace(text))
            throw new InvalidOperationException("Exchange didn't return a certificate request.");

        Log.Success($"Request created on {r.Server} for {string.Join(", ", domains)}");
        return ToPem(text.Trim());
    }

    /// <summary>The RDN string for the subject. Commas in a value would be read as an
    /// RDN separator, so they are replaced with spaces.</summary>
    public static string BuildSubject(CsrRequest r)
    {
        var parts = new List<string>();
        // Blank fields are skipped entirely; "Acme, Inc" becomes "O=Acme  Inc", with two spaces.
        void add(string key, string value) { if (!string.IsNullOrWhiteSpace(value)) parts.Add($"{key}={value.Trim().Replace(",", " ")}"); }

        add("C", r.Country); add("S", r.County); add("L", r.City); add("O", r.Organisation); add("OU", r.OrganisationalUnit); add("CN", r.CommonName);
        return string.Join(", ", parts);
    }

    /// <summary>Wraps a bare base64 request in PEM headers at 64 columns; text that already
    /// carries them only gets its line endings normalised.</summary>
    private static string ToPem(string text)
    {
        if (text.Contains("BEGIN", StringComparison.Ordinal))
            return text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);

        // Line breaks are stripped first so the body can be rewrapped at 64 columns whatever width
        // Exchange used.
        var body = text.Replace("\r", "").Replace("\n", "");
        var pem = new StringBuilder("-----BEGIN NEW CERTIFICATE REQUEST-----").AppendLine();
        // Splits the body into 64-character lines: a 150-character body gives lines of 64, 64 and
        // 22.
        for (var i = 0; i < body.Length; i += 64)
            pem.AppendLine(body.Substring(i, Math.Min(64, body.Length - i)));
        pem.Append("-----END NEW CERTIFICATE REQUEST-----").AppendLine();
        return pem.ToString();
    }

    /// <summary>Imports a signed response. Returns the thumbprint on the server.</summary>
    public async Task<string> CompleteRequestAsync(string server, byte[] fileData)
    {
        var result = await _session.InvokeAsync("Import-ExchangeCertificate", new()
        {
            ["Server"] = server,
            ["FileData"] = fileData
        }, wrapErrors: false);

        // The response file is read without a password, so this fallback works only for public
        // certificate files.
        var thumbprint = await ResolveImportedAsync(server, result, () => LeafOf(Load(c => c.Import(fileData))));
        Log.Success($"Request completed on {server}: {thumbprint}");
        return thumbprint;
    }

    public async Task EnableAsync(string server, string thumbprint, IEnumerable<string> services)
    {
        var list = services.ToList();
        // Nothing to assign, so the cmdlet isn't called at all.
        if (list.Count == 0) return;

        await _session.InvokeAsync("Enable-ExchangeCertificate", new()
        {
            ["Server"] = server,
            ["Thumbprint"] = thumbprint,
            ["Services"] = string.Join(",", list),
            ["Force"] = null,
            ["Confirm"] = false
        }, wrapErrors: false);
        Log.Success($"Assigned {string.Join(", ", list)} on {server}");
    }

    public async Task<byte[]> ExportPfxAsync(string server, string thumbprint, SecureString password)
    {
        var result = await _session.InvokeAsync("Export-ExchangeCertificate", new()
        {
            ["Server"] = server,
            ["Thumbprint"] = thumbprint,
            ["BinaryEncoded"] = null,
            ["Password"] = password
        }, wrapErrors: false);

        var first = result.FirstOrDefault() ?? throw new InvalidOperationException("Export returned nothing.");
        // The archive is taken from the FileData property, otherwise from the object itself when
        // that is a byte array.
        return first.Bytes("FileData") ?? first.BaseObject as byte[] ??
               throw new InvalidOperationException("Export didn't return file data. Is the private key exportable?");
    }

    /// <summary>Import a PFX, optionally under the given friendly name. Returns the thumbprint on the server.</summary>
    public async Task<string> ImportPfxAsync(string server, byte[] pfx, SecureString password, string? friendlyName = null)
    {
        var parameters = new Dictionary<string, object?>
        {
            ["Server"] = server,
            ["FileData"] = pfx,
            ["Password"] = password,
            ["PrivateKeyExportable"] = true
        };
        // A blank friendly name is left out, so the cmdlet's own default applies.
        if (!string.IsNullOrWhiteSpace(friendlyName)) parameters["FriendlyName"] = friendlyName;

        var result = await _session.InvokeAsync("Import-ExchangeCertificate", parameters, wrapErrors: false);
        // The plain string is needed only to open the PFX locally, and EphemeralKeySet keeps the
        // key out of the machine's key stores.
        var plain = new NetworkCredential(string.Empty, password).Password;
        var thumbprint = await ResolveImportedAsync(server, result, () =>
        {
            var c = Load(col => col.Import(pfx, plain, X509KeyStorageFlags.EphemeralKeySet));
            // A PFX usually carries its chain, so the certificate holding the private key is the
            // one that was imported. Without a key, the leaf is used.
            return c.FirstOrDefault(x => x.HasPrivateKey) ?? LeafOf(c);
        });
        Log.Success($"Imported {thumbprint} on {server}");
        return thumbprint;
    }

    /// <summary>The thumbprint of what an import added. The cmdlet's result is trusted when it
    /// names one; otherwise the file is read for the thumbprint and the certificate is checked
    /// to really be present on the server.</summary>
    private async Task<string> ResolveImportedAsync(string server, IReadOnlyCollection<PSObject> result,
        Func<X509Certificate2?> fromFile)
    {
        // A SHA-1 thumbprint in hex is exactly 40 characters, so empty or malformed values from
        // the cmdlet fall through to reading the file instead.
        var fromExchange = result.Select(o => o.Str("Thumbprint")).FirstOrDefault(t => t.Length == 40);
        if (fromExchange is not null) return fromExchange;

        var leaf = fromFile() ?? throw new InvalidOperationException(
            "Exchange didn't say what it imported, and the certificate couldn't be read from the file.");
        var thumb = leaf.Thumbprint;

        var present = await _session.InvokeAsync("Get-ExchangeCertificate",
            new() { ["Server"] = server, ["Thumbprint"] = thumb },
            wrapErrors: true, properties: CertificateProperties);
        // An empty result means the import reported success without adding the certificate.
        if (present.Count == 0)
            throw new InvalidOperationException(
                $"Exchange reported no error, but {thumb} ({leaf.Subject}) isn't on {server}.");

        Log.Info($"Exchange didn't return the imported certificate; found it on {server} by its thumbprint");
        return thumb;
    }

    private static X509Certificate2Collection Load(Action<X509Certificate2Collection> import)
    {
        var certs = new X509Certificate2Collection();
        // Any parse failure leaves the collection empty, so LeafOf returns null and
        // ResolveImportedAsync throws its "couldn't be read" message.
        try { import(certs); } catch { }
        return certs;
    }

    /// <summary>The end-entity certificate: the first one that isn't marked as a CA,
    /// otherwise the first one.</summary>
    private static X509Certificate2? LeafOf(X509Certificate2Collection certs)
        => certs.FirstOrDefault(c => c.Extensions.OfType<X509BasicConstraintsExtension>().All(b => !b.CertificateAuthority))
           ?? certs.FirstOrDefault();

    public async Task RemoveAsync(string server, string thumbprint)
    {
        await _session.InvokeAsync("Remove-ExchangeCertificate", new()
        {
            ["Server"] = server,
            ["Thumbprint"] = thumbprint,
            ["Confirm"] = false
        }, wrapErrors: false);
        Log.Success($"Removed {thumbprint} from {server}");
    }

    /// <summary>The common end of the job: export from one server, import into the others,
    /// then assign the same services everywhere. A random one-shot password protects the
    /// archive - it exists only to move the key, and nothing is written to disk.</summary>
    public async Task DeployAsync(string sourceServer, string thumbprint, IReadOnlyCollection<string> targets,
        IReadOnlyCollection<string> services, IProgress<string>? progress = null)
    {
        // The same password both seals the export and opens it on every target.
        var password = RandomPassword();

        progress?.Report($"Exporting from {sourceServer}");
        var pfx = await ExportPfxAsync(sourceServer, thumbprint, password);

        foreach (var target in targets)
        {
            // An existing copy isn't imported again, but services are still assigned on that
            // server.
            var present = (await GetCertificatesAsync(target)).Any(c => c.Thumbprint.Equals(thumbprint, StringComparison.OrdinalIgnoreCase));
            if (!present)
            {
                progress?.Report($"Importing on {target}");
                await ImportPfxAsync(target, pfx, password);
            }
            else Log.Info($"{target} already has {thumbprint}");

            if (services.Count > 0)
            {
                progress?.Report($"Assigning services on {target}");
                await EnableAsync(target, thumbprint, services);
            }
        }

        // The source gets the same services unless it was among the targets, where the loop
        // already handled it.
        if (services.Count > 0 && !targets.Contains(sourceServer, StringComparer.OrdinalIgnoreCase))
        {
            progress?.Report($"Assigning services on {sourceServer}");
            await EnableAsync(sourceServer, thumbprint, services);
        }
    }

    public static SecureString RandomPassword()
    {
        // 24 random bytes encode to exactly 32 Base64 characters with no '=' padding, because 24
        // is a multiple of 3.
        var bytes = RandomNumberGenerator.GetBytes(24);
        var ss = new SecureString();
        foreach (var c in Convert.ToBase64String(bytes)) ss.AppendChar(c);
        // Read-only so the shared password can't be changed while it is reused across imports.
        ss.MakeReadOnly();
        return ss;
    }

    public static SecureString ToSecure(string value)
    {
        var ss = new SecureString();
        foreach (var c in value) ss.AppendChar(c);
        ss.MakeReadOnly();
        return ss;
    }
}
