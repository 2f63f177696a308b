/*
 * Stores a Cloudflare API token and uses it to publish and later delete the TXT records for Let's
 * Encrypt dns-01 challenges. The token is saved DPAPI-encrypted with machine scope, and
 * FromSavedToken decrypts it to build a client. Each Cloudflare API call goes through SendAsync,
 * which adds bearer auth and turns a failed status or a success:false reply into an
 * InvalidOperationException. AddTxtAsync finds the zone through FindZoneAsync, whose lookups are
 * cached per instance, and returns ids that RemoveAsync needs later. WaitForRecordsAsync then
 * polls DNS-over-HTTPS until every value resolves or two minutes pass.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ExchangeCertManager.Services;

/// <summary>Publishes Let's Encrypt's dns-01 challenge TXT records through the Cloudflare API.</summary>
public sealed class CloudflareDns
{
    private const string Api = "https://api.cloudflare.com/client/v4";
    /// <summary>
    /// One static client is shared by all instances, and its 60 second timeout covers both the API
    /// calls and the DNS-over-HTTPS queries.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private static readonly string TokenFile = Path.Combine(AppPaths.ProgramData, "cloudflare.token");

    private readonly string _token;
    /// <summary>
    /// Keys are the candidate names that matched, compared case-insensitively. Failed lookups are
    /// not stored, so a name without a zone is queried again each time.
    /// </summary>
    private readonly Dictionary<string, (string Id, string Name)> _zones = new(StringComparer.OrdinalIgnoreCase);

    public CloudflareDns(string token) => _token = token;

    /// <summary>A client from the saved token, or throws saying there isn't one.</summary>
    public static CloudflareDns FromSavedToken()
        => new(LoadToken() ?? throw new InvalidOperationException(
               "No Cloudflare API token is saved. Add one on the Let's Encrypt page (3 Validation)."));

    public static bool HasToken => File.Exists(TokenFile);

    /// <summary>Saves the token, encrypted with DPAPI so it only decrypts for Administrators or SYSTEM.</summary>
    public static void SaveToken(string token)
    {
        AcmeService.EnsureSecureDirectory(AppPaths.ProgramData);
        // The token is trimmed before encrypting. LocalMachine scope ties the ciphertext to this
        // machine rather than to a user, and null entropy means no extra secret is needed to
        // decrypt it.
        File.WriteAllBytes(TokenFile, ProtectedData.Protect(Encoding.UTF8.GetBytes(token.Trim()),
                                                            null, DataProtectionScope.LocalMachine));
        Log.Success("Cloudflare API token saved (encrypted, Administrators and SYSTEM only)");
    }

    public static string? LoadToken()
    {
        // A missing file gives null, which FromSavedToken turns into an exception. A file that
        // can't be unprotected throws from Unprotect instead.
        if (!File.Exists(TokenFile)) return null;
        return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(TokenFile),
                                                               null, DataProtectionScope.LocalMachine));
    }

    public static void DeleteToken()
    {
        if (File.Exists(TokenFile)) File.Delete(TokenFile);
        // This is logged even when there was no file to delete.
        Log.Info("Cloudflare API token removed");
    }

    private async Task<JsonElement> SendAsync(HttpMethod method, string path, object? body = null,
                                              CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(method, Api + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        req.Headers.UserAgent.ParseAdd("ExchangeCertManager/" + UpdateService.CurrentText);
        // The body is serialized as JSON only when one is given, so GET and DELETE requests carry
        // no content.
        if (body is not null) req.Content = JsonContent.Create(body);

        using var resp = await Http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        JsonElement root;
        // Clone detaches the element from the parsed document. A body that isn't JSON, such as an
        // HTML error page, is reported by its status code alone.
        try { root = JsonDocument.Parse(text).RootElement.Clone(); }
        catch { throw new InvalidOperationException($"Cloudflare returned {(int)resp.StatusCode} {resp.ReasonPhrase}."); }

        // An HTTP 200 still fails if "success" is missing or false.
        if (!resp.IsSuccessStatusCode || !root.TryGetProperty("success", out var ok) || !ok.GetBoolean())
        {
            var errors = "";
            if (root.TryGetProperty("errors", out var arr) && arr.ValueKind == JsonValueKind.Array)
                errors = string.Join("; ", arr.EnumerateArray().Select(x => x.TryGetProperty("message", out var m) ? m.GetString() : x.ToString()));
            throw new InvalidOperationException("Cloudflare: " + (errors.Length > 0 ? errors : $"{(int)resp.StatusCode} {resp.ReasonPhrase}"));
        }
        return root;
    }

    /// <summary>Checks the token is active and can list zones, returns the zone names it can edit.</summary>
    public async Task<IReadOnlyList<string>> VerifyAsync(CancellationToken ct = default)
    {
        var v = await SendAsync(HttpMethod.Get, "/user/tokens/verify", ct: ct);
        // GetProperty throws if "result" or "status" is absent. Any status other than active, such
        // as disabled or expired, is raised as an error.
        var status = v.GetProperty("result").GetProperty("status").GetString();
        if (!string.Equals(status, "active", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The Cloudflare token is " + status + ".");

        // Only the first page is read, so at most 50 zone names come back.
        var zones = await SendAsync(HttpMethod.Get, "/zones?per_page=50", ct: ct);
        return zones.GetProperty("result").EnumerateArray()
                    .Select(z => z.GetProperty("name").GetString() ?? "").Where(n => n.Length > 0).ToList();
    }

    /// <summary>The zone (id and name) that covers a hostname. Let's Encrypt asks for the apex
    /// too, so the zone may be a parent of it (autodiscover.mail.contoso.com lives in contoso.com).</summary>
    public async Task<(string Id, string Name)> FindZoneAsync(string host, CancellationToken ct = default)
    {
        // For "*.mail.contoso.com" the labels are [mail, contoso, com], and the candidates tried
        // are mail.contoso.com and then contoso.com. The loop stops before the bare "com", so a
        // single-label host tries nothing and throws.
        var labels = host.TrimStart('*', '.').TrimEnd('.').Split('.');
        for (var i = 0; i < labels.Length - 1; i++)
        {
            var candidate = string.Join('.', labels.Skip(i));
            if (_zones.TryGetValue(candidate, out var cached)) return cached;

            var resp = await SendAsync(HttpMethod.Get, "/zones?name=" + Uri.EscapeDataString(candidate), ct: ct);
            // The first match is used. An empty result array gives a default element whose
            // ValueKind is Undefined, so the loop moves on to the parent name.
            var match = resp.GetProperty("result").EnumerateArray().FirstOrDefault();
            if (match.ValueKind == JsonValueKind.Object)
            {
                var zone = (match.GetProperty("id").GetString()!, match.GetProperty("name").GetString()!);
                // The zone is cached under the candidate name that matched, so later hosts in the
                // same zone hit the cache at that level.
                _zones[candidate] = zone;
                return zone;
            }
        }
        throw new InvalidOperationException($"No Cloudflare zone for {host} that this token can edit. " +
                                            "Give the token Zone > DNS > Edit on that zone.");
    }

    /// <summary>Publishes a TXT record. Returns the zone id and record id so it can be removed after.</summary>
    public async Task<(string ZoneId, string RecordId)> AddTxtAsync(string name, string value, CancellationToken ct = default)
    {
        var zone = await FindZoneAsync(name, ct);
        var resp = await SendAsync(HttpMethod.Post, $"/zones/{zone.Id}/dns_records", new
        {
            type = "TXT",
            name,
            content = $"\"{value}\"",
            ttl = 60,
            comment = "Exchange Certificate Manager: Let's Encrypt challenge, removed automatically",
        }, ct);
        var id = resp.GetProperty("result").GetProperty("id").GetString()!;
        Log.Info($"Cloudflare: added TXT {name} in zone {zone.Name}");
        return (zone.Id, id);
    }

    /// <summary>Removes a record. Best effort, a leftover challenge record is harmless.</summary>
    public async Task RemoveAsync(string zoneId, string recordId, string name)
    {
        try
        {
            // No cancellation token is passed, so the delete is not tied to the caller's
            // cancellation.
            await SendAsync(HttpMethod.Delete, $"/zones/{zoneId}/dns_records/{recordId}");
            Log.Info($"Cloudflare: removed TXT {name}");
        }
        catch (Exception ex) { Log.Warn($"Cloudflare: couldn't remove TXT {name} ({ex.Message}). Delete it in the Cloudflare dashboard."); }
    }

    /// <summary>Waits until each record resolves through Cloudflare's own resolver before handing over to Let's Encrypt, whose check would otherwise race the propagation and fail.</summary>
    public static async Task WaitForRecordsAsync(IReadOnlyList<(string Name, string Value)> records,
                                                 IProgress<string>? progress, CancellationToken ct = default)
    {
        // Poll every 5s for up to 2 minutes, Let's Encrypt is given the go-ahead as soon as they resolve.
        await Task.Delay(TimeSpan.FromSeconds(5), ct);
        // The deadline starts after the first 5 second delay, so the wait can last about two
        // minutes and five seconds, plus query time.
        var deadline = DateTime.UtcNow.AddMinutes(2);
        var remaining = records.ToList();
        while (remaining.Count > 0 && DateTime.UtcNow < deadline)
        {
            progress?.Report($"Waiting for {remaining.Count} DNS record(s) to appear");
            var still = new List<(string Name, string Value)>();
            foreach (var r in remaining)
                if (!await ResolvesAsync(r.Name, r.Value, ct)) still.Add(r);
            remaining = still;
            // The delay is skipped once everything resolves, so the method returns without waiting
            // again.
            if (remaining.Count > 0) await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
        // Running out of time only logs a warning and never throws. Cancellation still surfaces
        // from Task.Delay.
        if (remaining.Count > 0)
            Log.Warn("Couldn't see " + string.Join(", ", remaining.Select(r => r.Name)) + " yet; asking Let's Encrypt to check anyway");
        else
            Log.Success("DNS records are visible");
    }

    private static async Task<bool> ResolvesAsync(string name, string value, CancellationToken ct)
    {
        try
        {
            // DNS-over-HTTPS through Cloudflare itself, no local resolver caching to worry about.
            using var req = new HttpRequestMessage(HttpMethod.Get,
                $"https://cloudflare-dns.com/dns-query?name={Uri.EscapeDataString(name)}&type=TXT");
            req.Headers.Accept.ParseAdd("application/dns-json");
            using var resp = await Http.SendAsync(req, ct);
            // A failed response, a reply without "Answer" or any exception all count as not
            // visible yet, so polling simply continues.
            if (!resp.IsSuccessStatusCode) return false;
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
            // After trimming quotes, the match must be exact and case-sensitive against the value
            // that was published.
            return doc.RootElement.TryGetProperty("Answer", out var answers)
                && answers.EnumerateArray().Any(a => a.TryGetProperty("data", out var d)
                       && (d.GetString() ?? "").Trim('"') == value);
        }
        catch { return false; }
    }
}
