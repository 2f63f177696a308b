using ExchangeCertManager.Helpers;
using ExchangeCertManager.Models;

namespace ExchangeCertManager.Services;

/// <summary>
/// Reads and updates the URLs of the Outlook, EWS, Autodiscover and friends - the hostname part of each one
/// must be the same as the new certificate's public name, or every client warns about
/// the certificate.
/// </summary>
public sealed class VirtualDirectoryService(ExchangeSession session)
{
    private readonly ExchangeSession _session = session;

    public static readonly VdirKind[] UrlKinds =
    [
        new("OWA", "Outlook on the web", "Get-OwaVirtualDirectory", "Set-OwaVirtualDirectory", "/owa"),
        new("ECP", "Exchange admin center", "Get-EcpVirtualDirectory", "Set-EcpVirtualDirectory", "/ecp"),
        new("EWS", "Exchange Web Services", "Get-WebServicesVirtualDirectory", "Set-WebServicesVirtualDirectory", "/EWS/Exchange.asmx"),
        new("ActiveSync", "ActiveSync", "Get-ActiveSyncVirtualDirectory", "Set-ActiveSyncVirtualDirectory", "/Microsoft-Server-ActiveSync"),
        new("OAB", "Offline address book", "Get-OabVirtualDirectory", "Set-OabVirtualDirectory", "/OAB"),
        new("MAPI", "MAPI over HTTP", "Get-MapiVirtualDirectory", "Set-MapiVirtualDirectory", "/mapi"),
    ];

    /// <summary>
    /// These two kinds aren't in UrlKinds. Plan handles them before its UrlKinds lookup, which
    /// would otherwise throw.
    /// </summary>
    public const string OutlookAnywhere = "Outlook Anywhere";
    public const string Autodiscover = "Autodiscover";

    public async Task<List<VdirEntry>> GetAsync(IEnumerable<ExchangeServerInfo> servers)
    {
        var result = new List<VdirEntry>();
        foreach (var server in servers)
        {
            foreach (var k in UrlKinds)
            {
                // Each cmdlet on each server is tried on its own. A failure is logged and skipped,
                // so one unreachable server or missing directory still leaves the rest listed.
                try
                {
                    // ADPropertiesOnly reads the settings from Active Directory only, so the
                    // server's IIS doesn't have to be reached.
                    var parameters = new Dictionary<string, object?> { ["Server"] = server.Name, ["ADPropertiesOnly"] = null };
                    var objects = await _session.InvokeAsync(k.GetCommand, parameters);
                    foreach (var o in objects)
                        result.Add(new VdirEntry
                        {
                            Server = server.Name,
                            Kind = k.Key,
                            Label = k.Label,
                            Identity = o.Str("Identity"),
                            Internal = o.Str("InternalUrl"),
                            External = o.Str("ExternalUrl"),
                        });
                }
                catch (Exception e) { Log.Warn($"{k.GetCommand} on {server.Name}: {e.Message}"); }
            }

            // Outlook Anywhere has hostname settings rather than a URL.
            try
            {
                var parameters = new Dictionary<string, object?> { ["Server"] = server.Name, ["ADPropertiesOnly"] = null };
                foreach (var o in await _session.InvokeAsync("Get-OutlookAnywhere", parameters))
                    result.Add(new VdirEntry
                    {
                        Server = server.Name,
                        Kind = OutlookAnywhere,
                        Label = "Outlook Anywhere (hostnames)",
                        Identity = o.Str("Identity"),
                        Internal = o.Str("InternalHostname"),
                        External = o.Str("ExternalHostname"),
                        InternalAuth = o.Str("InternalClientAuthenticationMethod"),
                        ExternalAuth = o.Str("ExternalClientAuthenticationMethod"),
                    });
            }
            catch (Exception e) { Log.Warn($"Get-OutlookAnywhere on {server.Name}: {e.Message}"); }

            // Autodiscover's internal URL is the per-server service connection point.
            try
            {
                // Get-ClientAccessService names the server by Identity, not Server.
                var parameters = new Dictionary<string, object?> { ["Identity"] = server.Name };
                foreach (var o in await _session.InvokeAsync("Get-ClientAccessService", parameters))
                    result.Add(new VdirEntry
                    {
                        Server = server.Name,
                        Kind = Autodiscover,
                        Label = "Autodiscover (internal SCP)",
                        Identity = server.Name,
                        Internal = o.Str("AutoDiscoverServiceInternalUri"),
                        External = "",
                    });
            }
            catch (Exception e) { Log.Warn($"Get-ClientAccessService on {server.Name}: {e.Message}"); }
        }
        return result;
    }

    /// <summary>A URL's authentication-method, as the cmdlet wants it. Where the
    /// directory came back empty or misconfigured, use what a default install has.</summary>
    private static string AuthOrDefault(string current, string fallback) =>
        string.IsNullOrWhiteSpace(current) || current.Equals("Misconfigured", StringComparison.OrdinalIgnoreCase)
            ? fallback
            : current;

    /// <summary>
    /// Compares what the servers have now against what the new certificate needs.
    /// Returns only the changes that would actually do something - a URL that already
    /// has the right hostname is left alone rather than rewritten.
    /// </summary>
    public static List<VdirChange> Plan(IEnumerable<VdirEntry> current, NamespacePlan plan)
    {
        var changes = new List<VdirChange>();
        // Servers are matched ignoring case, but kinds must match exactly.
        foreach (var e in current.Where(e => plan.Servers.Contains(e.Server, StringComparer.OrdinalIgnoreCase)
                                             && plan.Kinds.Contains(e.Kind)))
        {
            // Identity is always present, so "p.Count > 1" below means at least one setting was
            // added.
            var p = new Dictionary<string, object?> { ["Identity"] = e.Identity };
            var was = new List<string>();
            var will = new List<string>();

            if (e.Kind == Autodiscover)
            {
                if (plan.SetInternal && !string.IsNullOrWhiteSpace(plan.AutodiscoverHost))
                {
                    var url = "https://" + plan.AutodiscoverHost + "/Autodiscover/Autodiscover.xml";
                    if (!SameUrl(e.Internal, url))
                    {
                        p["AutoDiscoverServiceInternalUri"] = url;
                        changes.Add(new VdirChange(e, "Set-ClientAccessService", p, e.Internal, url));
                    }
                }
            }
            else if (e.Kind == OutlookAnywhere)
            {
                // The hostname must be the covering name. The authentication method
                // is also set, because a virtual directory can be missing it - and
                // "Misconfigured" is not a value the setter takes. Only ever
                // sent when the hostnames are being changed anyway.
                if (plan.SetInternal && !SameHost(e.Internal, plan.InternalHost))
                {
                    // Hostnames are compared as plain text, so a value that differs only in
                    // surrounding spaces or case counts as already correct.
                    p["InternalHostname"] = plan.InternalHost;
                    p["InternalClientsRequireSsl"] = true;
                    p["InternalClientAuthenticationMethod"] = AuthOrDefault(e.InternalAuth, "Ntlm");
                    was.Add("internal " + Show(e.Internal));
                    will.Add("internal " + plan.InternalHost);
                }
                if (plan.SetExternal && !SameHost(e.External, plan.ExternalHost))
                {
                    p["ExternalHostname"] = plan.ExternalHost;
                    p["ExternalClientsRequireSsl"] = true;
                    p["ExternalClientAuthenticationMethod"] = AuthOrDefault(e.ExternalAuth, "Negotiate");
                    was.Add("external " + Show(e.External));
                    will.Add("external " + plan.ExternalHost);
                }
                if (p.Count > 1)
                    changes.Add(new VdirChange(e, "Set-OutlookAnywhere", p,
                        string.Join("; ", was), string.Join("; ", will)));
            }
            else
            {
                // Any kind other than the two special ones must have a matching Key in UrlKinds,
                // or First throws.
                var kind = UrlKinds.First(k => k.Key == e.Kind);
                if (plan.SetInternal)
                {
                    var url = "https://" + plan.InternalHost + kind.Path;
                    if (!SameUrl(e.Internal, url))
                    {
                        p["InternalUrl"] = url;
                        was.Add("internal " + Show(e.Internal));
                        will.Add("internal " + url);
                    }
                }
                if (plan.SetExternal)
                {
                    // ECP's external URL can be asked to be blank - the cmdlet's
                    // "Set this value to $Null".
                    if (e.Kind == "ECP" && plan.EcpExternalBlank)
                    {
                        // The blank value is sent only when a URL is set now, so an ECP external
                        // URL that is already blank produces no change.
                        if (!string.IsNullOrWhiteSpace(e.External))
                        {
                            p["ExternalUrl"] = ExchangeSession.Null;
                            was.Add("external " + e.External);
                            will.Add("external (none)");
                        }
                    }
                    else
                    {
                        var url = "https://" + plan.ExternalHost + kind.Path;
                        if (!SameUrl(e.External, url))
                        {
                            p["ExternalUrl"] = url;
                            was.Add("external " + Show(e.External));
                            will.Add("external " + url);
                        }
                    }
                }
                if (p.Count > 1)
                    changes.Add(new VdirChange(e, kind.SetCommand, p, string.Join("; ", was), string.Join("; ", will)));
            }
        }
        return changes;
    }

    /// <summary>Apply the planned changes, reporting each one. Failures are kept and
    /// returned rather than stopping the rest - one unreachable server shouldn't leave
    /// the others half-updated without a record of what happened.</summary>
    public async Task<List<(VdirChange Change, string Error)>> ApplyAsync(
        IReadOnlyList<VdirChange> changes, IProgress<string>? progress = null)
    {
        var failed = new List<(VdirChange, string)>();
        // Changes run one at a time and in order. A failed one is recorded and the loop goes on.
        foreach (var c in changes)
        {
            progress?.Report($"{c.Entry.Server}: {c.Entry.Label}");
            try
            {
                await _session.InvokeAsync(c.Command, c.Parameters, false);
            }
            catch (Exception e)
            {
                failed.Add((c, e.Message));
                Log.Error($"{c.Entry.Server} {c.Entry.Label}: {e.Message}");
            }
        }
        Log.Success($"{changes.Count - failed.Count} of {changes.Count} change(s) applied");
        return failed;
    }

    private static string Show(string value) => string.IsNullOrWhiteSpace(value) ? "(none)" : value;

    private static bool SameUrl(string current, string target) =>
        string.Equals(current.Trim().TrimEnd('/'), target.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);

    private static bool SameHost(string current, string host) =>
        string.Equals(current.Trim(), host.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>The host name of a URL, or the value itself when it isn't one.</summary>
    public static string HostOf(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return Uri.TryCreate(value, UriKind.Absolute, out var u) ? u.Host.ToLowerInvariant() : value.Trim().ToLowerInvariant();
    }
}
