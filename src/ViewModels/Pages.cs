using CommunityToolkit.Mvvm.ComponentModel;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;
using System.Collections.ObjectModel;

namespace ExchangeCertManager.ViewModels;

public sealed partial class SelectableServer(ExchangeServerInfo server, bool selected = true) : ObservableObject
{
    public ExchangeServerInfo Server { get; } = server;
    public string Name => Server.Name;
    [ObservableProperty] private bool _isSelected = selected;
}

/// <summary>A kind of virtual directory, ticked when its URLs are to be changed.</summary>
public sealed partial class VdirKindPick(string key, string label, bool selected = true) : ObservableObject
{
    public string Key { get; } = key;
    public string Label { get; } = label;
    [ObservableProperty] private bool _isSelected = selected;
}

/// <summary>Which Exchange services a certificate is assigned to.</summary>
public sealed partial class ServiceSelection : ObservableObject
{
    [ObservableProperty] private bool _iis = true;
    [ObservableProperty] private bool _smtp = false;
    [ObservableProperty] private bool _imap = false;
    [ObservableProperty] private bool _pop = false;

    /// <summary>
    /// The order is always IIS, SMTP, IMAP, POP. The list is empty when nothing is ticked.
    /// </summary>
    public List<string> Selected()
    {
        List<string> result = [];
        if (Iis) { result.Add("IIS"); }
        if (Smtp) { result.Add("SMTP"); }
        if (Imap) { result.Add("IMAP"); }
        if (Pop) { result.Add("POP"); }
        return result;
    }

    public void Set(IEnumerable<string> services)
    {
        // Case and surrounding spaces are ignored. Any service not listed is switched off, and
        // unknown names are dropped.
        HashSet<string> set = services.Select(x => x.Trim().ToUpperInvariant()).ToHashSet();
        Iis = set.Contains("IIS"); Smtp = set.Contains("SMTP"); Imap = set.Contains("IMAP"); Pop = set.Contains("POP");
    }
}

public abstract class PageViewModel(MainViewModel main) : ObservableObject
{
    public MainViewModel Main { get; } = main;
    public AppState State => AppState.Current;

    public abstract string Title { get; }
    public abstract string Subtitle { get; }

    /// <summary>Called when the page comes into view.</summary>
    public virtual void OnShown() { }

    protected static ObservableCollection<SelectableServer> ServerPicks(IEnumerable<ExchangeServerInfo> servers,
        Func<ExchangeServerInfo, bool>? selected = null)
        => new(servers.Select(s => new SelectableServer(s, selected?.Invoke(s) ?? true)));

    /// <summary>Split pasted text into a unique list of DNS names.</summary>
    protected static List<string> SplitNames(string text)
        => text
            .Split(['\r', '\n', ',', ';', ' ', '\t'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(d => d.ToLowerInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Returns the first problem found, or null when every name passes (including an empty list).
    /// </summary>
    protected static string? ValidateNames(IEnumerable<string> names, bool allowWildcard)
    {
        foreach (var name in names)
        {
            // Only a leading "*." is stripped. "*.contoso.com" is checked as "contoso.com", while
            // "a*.contoso.com" fails the DNS check.
            var n = allowWildcard && name.StartsWith("*.", StringComparison.Ordinal) ? name[2..] : name;
            // This check runs before the DNS check so that wildcards get the specific message.
            if (name.Contains('*') && !allowWildcard) { return $"'{name}' is a wildcard. Choose the wildcard option."; }
            // Requiring a dot rejects single-label names such as "exch01".
            if (Uri.CheckHostName(n) != UriHostNameType.Dns || !n.Contains('.'))
            {
                return $"'{name}' isn't a valid DNS name.";
            }
        }
        return null;
    }

    /// <summary>Public CAs only issue for public names, so an internal-looking name fails late; warn early.</summary>
    protected static string? InternalNameWarning(IEnumerable<string> names)
    {
        var internalNames = names.Where(n
            => n.EndsWith(".local") || n.EndsWith(".lan") || n.EndsWith(".internal") || n.EndsWith(".corp")).ToList();
        return internalNames.Count == 0 ? null
            : $"Public CAs won't issue for {string.Join(", ", internalNames)}. " +
              "That's fine for an internal CA; otherwise change those URLs to public names.";
    }

    /// <summary>
    /// The names Exchange already serves, plus an autodiscover name for each accepted domain.
    /// autodiscover.* mustn't be left off a certificate or Outlook on domain-joined PCs warns about the
    /// untrusted certificate, so it's suggested even when it hasn't been configured yet, and a name a letter
    /// or two off is corrected rather than put on a certificate where it would never be used.
    /// </summary>
    protected async Task<List<string>> SuggestNamesAsync(string server)
    {
        var certs = State.Certs!;
        var hosts = await certs.GetClientHostnamesAsync(server);
        var accepted = await certs.GetAcceptedDomainsAsync();

        // Taken before autodiscover names are added, so the domain match below only looks at
        // configured host names.
        var existing = hosts.ToList();
        for (var i = 0; i < accepted.Count; i++)
        {
            var domain = accepted[i].ToLowerInvariant();
            // The first accepted domain always gets an autodiscover name. Others get one only if a
            // configured host sits under them. For example, with domains [contoso.com,
            // fabrikam.com] and hosts [mail.contoso.com], only autodiscover.contoso.com is added.
            if (i == 0 || existing.Any(h => h.EndsWith("." + domain, StringComparison.OrdinalIgnoreCase)))
            {
                hosts.Add("autodiscover." + domain);
            }
        }

        // A name a letter or two off autodiscover (autodicover.foo.com) would get a certificate and never be used
        // by Outlook clients. Swap in the corrected name and leave fixing the configuration to whoever set it.
        foreach (var name in hosts.ToList())
        {
            // Iterates over a copy, since names are removed and added inside the loop.
            var first = name.Split('.')[0];
            if (first.Equals("autodiscover", StringComparison.OrdinalIgnoreCase)) { continue; }
            // Exact matches are skipped above, so this catches distances 1 and 2. For example,
            // "autodicover" is 1 away.
            if (Distance(first.ToLowerInvariant(), "autodiscover") > 2) { continue; }
            // Keeps the rest of the name: "autodicover.foo.com" becomes "autodiscover.foo.com".
            var corrected = "autodiscover" + name[first.Length..];
            hosts.Remove(name); hosts.Add(corrected);
            Log.Warn($"{name} looks like a typo for {corrected}. It's in the Exchange configuration on {server}: " +
                "fix it on the Virtual directories page (the Autodiscover SCP or a URL), or clients will look for the wrong name.");
        }

        Log.Info($"Suggested names from {server}: {string.Join(", ", hosts)}");
        return hosts.ToList();
    }

    /// <summary>
    /// Levenshtein edit distance, where each insert, delete or substitution costs 1. Characters are
    /// compared exactly, which is why the caller lowercases first.
    /// </summary>
    private static int Distance(string a, string b)
    {
        var counts = new int[a.Length + 1, b.Length + 1];
        for (var i = 0; i <= a.Length; i++) { counts[i, 0] = i; }
        for (var j = 0; j <= b.Length; j++) { counts[0, j] = j; }
        for (var i = 1; i <= a.Length; i++)
        {
            for (var j = 1; j <= b.Length; j++)
            {
                counts[i, j] = Math.Min(Math.Min(counts[i - 1, j] + 1, counts[i, j - 1] + 1),
                    counts[i - 1, j - 1] + (a[i - 1] == b[j - 1] ? 0 : 1));
            }
        }
        return counts[a.Length, b.Length];
    }

    /// <summary>The certificate's subject is its first name: use mail.* where there is one, so it matches services pointing at mail.contoso.com.</summary>
    protected static string PickCommonName(IReadOnlyList<string> names)
        => names.FirstOrDefault(n => n.StartsWith("mail.", StringComparison.OrdinalIgnoreCase))
           ?? names.FirstOrDefault(n => !n.StartsWith("autodiscover.", StringComparison.OrdinalIgnoreCase))
           ?? names.FirstOrDefault() ?? "";

}
