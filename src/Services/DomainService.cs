using System.Collections;
using ExchangeCertManager.Helpers;
using Management = System.Management.Automation;

namespace ExchangeCertManager.Services;

/// <summary>One accepted domain, derived once when loading rather than re-parsed in every binding.</summary>
public sealed class AcceptedDomainInfo
{
    public string Name { get; init; } = "";
    public string DomainName { get; init; } = "";
    public string DomainType { get; init; } = "";     // Authoritative, InternalRelay, ExternalRelay
    public bool Default { get; init; }
    public bool IsMicrosoft => DomainService.IsMicrosoftDomain(DomainName);

    public string DefaultText => Default ? "Default" : "";
    public string Note => IsMicrosoft ? "Microsoft 365 (hybrid): left alone" : "";
}

/// <summary>One email address policy, with its templates already split and rendered.</summary>
public sealed class AddressPolicyInfo
{
    public string Name { get; init; } = "";
    public string Priority { get; init; } = "";
    public List<string> Templates { get; init; } = new();
    public string RecipientFilter { get; init; } = "";

    /// <summary>
    /// The default policy is the one whose Priority reads "Lowest". All others carry a number.
    /// </summary>
    public bool IsDefault => Priority.Equals("Lowest", StringComparison.OrdinalIgnoreCase);
    public string Primary => Templates.FirstOrDefault(t => t.StartsWith("SMTP:", StringComparison.Ordinal))?[5..] ?? "";
    public string Others => string.Join(", ", Templates.Where(t => !t.StartsWith("SMTP:", StringComparison.Ordinal))
                                                        .Select(t => t.Contains(':') ? t[(t.IndexOf(':') + 1)..] : t));
    public string AppliesTo => IsDefault ? "Everyone (default policy)" : RecipientFilter;
}

/// <summary>Who is still using a domain, before it gets removed. Exchange refuses to remove a
/// domain as somebody's primary or inside a policy.</summary>
public sealed class DomainUsage
{
    public string Domain { get; init; } = "";

    /// <summary>Recipients whose primary address uses the domain: "display name", type, primary SMTP.</summary>
    public List<(string Name, string Type, string Primary)> Primary { get; } = new();

    /// <summary>Recipients who still carry the proxy address: name, identity, type, address.</summary>
    public List<(string Name, string Identity, string Type, string Address)> Secondary { get; } = new();

    /// <summary>Address policies with a template on the domain.</summary>
    public List<string> Policies { get; } = new();

    public List<string> Connectors { get; } = new();
    /// <summary>
    /// Proxy addresses and connectors are reported but don't block removal.
    /// </summary>
    public bool CanRemove => Primary.Count == 0 && Policies.Count == 0;
}

/// <summary>Exchange's accepted domains and email address policies, the pair behind every
/// "which addresses do recipients have" question.</summary>
public sealed class DomainService
{
    private readonly ExchangeSession _session;
    public DomainService(ExchangeSession session) => _session = session;

    // Microsoft creates accepted domains on demand while hybrid AD sync provisions users, and the
    // Exchange Online policies refer to them as SMTP:x; lowercase smtp: aliases. Touching either
    // breaks directory sync and Hybrid Configuration, so they are never part of re-stamping.
    public static bool IsMicrosoftDomain(string domain)
        => domain.EndsWith(".onmicrosoft.com", StringComparison.OrdinalIgnoreCase)
        || domain.EndsWith(".onmicrosoft.us", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Numeric enum values are mapped to names. Anything else is assumed to be a name already and
    /// passed through.
    /// </summary>
    private static string DomainTypeName(string value) => value switch
    {
        "0" => "Authoritative",
        "1" => "ExternalRelay",
        "2" => "InternalRelay",
        _ => value,
    };

    private static string DomainOf(string template)
    {
        var at = template.LastIndexOf('@');
        return at >= 0 ? template[(at + 1)..].Trim().ToLowerInvariant() : "";
    }

    public async Task<List<AcceptedDomainInfo>> GetDomainsAsync()
        => (await _session.InvokeAsync("Get-AcceptedDomain"))
           .Select(o => new AcceptedDomainInfo
           {
               Name = o.Str("Name"),
               DomainName = (string.IsNullOrEmpty(o.Str("DomainName")) ? o.Str("Name") : o.Str("DomainName")).ToLowerInvariant(),
               DomainType = DomainTypeName(o.Str("DomainType")),
               Default = o.Bool("Default"),
           })
           .OrderByDescending(d => d.Default).ThenBy(d => d.IsMicrosoft).ThenBy(d => d.DomainName)
           .ToList();

    public async Task<List<AddressPolicyInfo>> GetPoliciesAsync()
        => (await _session.InvokeAsync("Get-EmailAddressPolicy"))
           .Select(o => new AddressPolicyInfo
           {
               Name = o.Str("Name"),
               Priority = o.Str("Priority"),
               Templates = o.List("EnabledEmailAddressTemplates"),
               RecipientFilter = o.Str("RecipientFilter"),
           })
           .OrderBy(p => p.IsDefault ? 1 : 0).ThenBy(p => int.TryParse(p.Priority, out var n) ? n : 0)
           .ToList();

    public Task AddDomainAsync(string domain, string type)
        => _session.InvokeAsync("New-AcceptedDomain", new()
        {
            ["Name"] = domain,
            ["DomainName"] = domain,
            ["DomainType"] = type,
        });

    public Task MakeDefaultAsync(string name)
        => _session.InvokeAsync("Set-AcceptedDomain", new() { ["Identity"] = name, ["MakeDefault"] = true });

    /// <summary>The templates of a policy with the target swapped in as primary.
    /// <paramref name="dropDomain"/> is an old domain whose address should not survive (its primary is removed when
    /// <paramref name="keepOldPrimary"/> is false).</summary>
    public static List<string> NewTemplates(AddressPolicyInfo policy, string newDomain, bool keepOldPrimary, string? dropDomain)
    {
        var local = policy.Primary.Contains('@') ? policy.Primary[..policy.Primary.IndexOf('@')] : "%m";
        var list = new List<string> { "SMTP:" + local + "@" + newDomain };
        foreach (var t in policy.Templates)
        {
            var domain = DomainOf(t);
            // Any template already on the new domain is replaced by the new primary. DomainOf
            // lowercases, so newDomain must be passed in lowercase for this to match.
            if (domain == newDomain) continue;
            var primary = t.StartsWith("SMTP:", StringComparison.Ordinal);
            // Microsoft templates are always kept. Other templates are dropped when they are on
            // dropDomain, or when they are the old primary and keepOldPrimary is false. A kept old
            // primary is demoted to lowercase smtp:, leaving one SMTP: entry.
            if (IsMicrosoftDomain(domain) || (!(dropDomain != null && domain == dropDomain) && !(primary && !keepOldPrimary)))
                list.Add(primary ? "smtp:" + t[5..] : t);
        }
        // The first occurrence wins, so the new primary stays at the head of the list.
        return list.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public Task SetTemplatesAsync(string policy, IReadOnlyList<string> templates)
        => _session.InvokeAsync("Set-EmailAddressPolicy", new() { ["Identity"] = policy, ["EnabledEmailAddressTemplates"] = templates.ToArray() });

    public Task ApplyPolicyAsync(string policy)
        => _session.InvokeAsync("Update-EmailAddressPolicy", new() { ["Identity"] = policy });

    public Task RemoveDomainAsync(string name)
        => _session.InvokeAsync("Remove-AcceptedDomain", new() { ["Identity"] = name, ["Confirm"] = false });

    /// <summary>Everything still pointing at a domain: primary addresses (which block removal),
    /// proxy addresses (left behind, and a <c>Get-Mailbox -Filter</c> on the primary would miss
    /// them), policies and connector address spaces.</summary>
    public async Task<DomainUsage> CheckUsageAsync(string domain, IProgress<string>? progress = null)
    {
        // Lowercased so it compares equal to DomainOf's output.
        domain = domain.ToLowerInvariant();
        var usage = new DomainUsage { Domain = domain };
        progress?.Report("Reading every recipient's addresses");
        var recipients = new List<Management.PSObject>(await _session.InvokeAsync("Get-Recipient", new()
        { ["ResultSize"] = "Unlimited" }, true));
        // Arbitration mailboxes are read separately. If that read fails, the check carries on
        // without them and only logs a warning.
        try { recipients.AddRange(await _session.InvokeAsync("Get-Mailbox", new() { ["Arbitration"] = null, ["ResultSize"] = "Unlimited" }, true)); }
        catch (Exception ex) { Log.Warn("Couldn't read the arbitration mailboxes: " + ex.Message); }
        foreach (var o in recipients)
        {
            var type = o.Str("RecipientTypeDetails");
            var primary = o.Str("PrimarySmtpAddress");
            // A recipient listed under Primary is not scanned for proxies. Only lowercase smtp:
            // entries count as secondary.
            if (DomainOf(primary) == domain)
                usage.Primary.Add((o.Str("Name"), type, primary));
            else
                foreach (var a in o.List("EmailAddresses"))
                    if (a.StartsWith("smtp:", StringComparison.Ordinal) && DomainOf(a) == domain)
                        usage.Secondary.Add((o.Str("Name"), o.Str("Identity"), type, a[5..]));
        }

        progress?.Report("Checking address policies and connectors");
        foreach (var p in await GetPoliciesAsync())
            if (p.Templates.Any(t => DomainOf(t) == domain)) usage.Policies.Add(p.Name);
        // A failed connector read is ignored. The substring match also catches "sub.contoso.com"
        // or "notcontoso.com" when checking contoso.com.
        try
        {
            foreach (var c in await _session.InvokeAsync("Get-SendConnector", null, true))
                if (c.List("AddressSpaces").Any(a => a.Contains(domain, StringComparison.OrdinalIgnoreCase)))
                    usage.Connectors.Add(c.Str("Name"));
        }
        catch { }
        return usage;
    }

    /// <summary>Removes the proxy addresses that still point at the domain. Each recipient type
    /// needs its own cmdlet, returns the ones that failed.</summary>
    public async Task<List<string>> RemoveSecondaryAddressesAsync(DomainUsage usage, IProgress<string>? progress = null)
    {
        var failed = new List<string>();
        var i = 0;
        foreach (var (name, identity, type, address) in usage.Secondary)
        {
            progress?.Report($"Removing addresses ({++i} of {usage.Secondary.Count})");
            var setter = SetCmdletFor(type);
            if (setter is null) { failed.Add($"{name}: {type} isn't handled, remove {address} by hand"); continue; }
            // The hashtable removes just this one address and leaves the recipient's other
            // addresses in place.
            var p = new Dictionary<string, object?> { ["Identity"] = identity, ["EmailAddresses"] = new Hashtable { ["remove"] = new[] { "smtp:" + address } } };
            // Arbitration mailboxes need the Arbitration switch on Set-Mailbox as well.
            if (type.Equals("ArbitrationMailbox", StringComparison.OrdinalIgnoreCase)) p["Arbitration"] = null;
            // A failure is recorded and the loop moves on to the next recipient.
            try { await _session.InvokeAsync(setter, p, true); Log.Info(name + ": removed " + address); }
            catch (Exception ex) { failed.Add(name + ": " + ex.Message); }
        }
        return failed;
    }

    /// <summary>
    /// Unlisted types return null, and the caller reports them for manual removal.
    /// </summary>
    private static string? SetCmdletFor(string type) => type switch
    {
        "UserMailbox" or "RoomMailbox" or "SharedMailbox" or "LinkedMailbox" or "EquipmentMailbox" or "DiscoveryMailbox"
            or "SchedulingMailbox" or "ArbitrationMailbox" => "Set-Mailbox",
        "RemoteUserMailbox" or "RemoteRoomMailbox" or "RemoteSharedMailbox" or "RemoteEquipmentMailbox" => "Set-RemoteMailbox",
        "MailUniversalDistributionGroup" or "MailUniversalSecurityGroup" or "MailNonUniversalGroup" or "RoomList" => "Set-DistributionGroup",
        "DynamicDistributionGroup" => "Set-DynamicDistributionGroup",
        "MailContact" => "Set-MailContact",
        "MailUser" => "Set-MailUser",
        "PublicFolder" => "Set-MailPublicFolder",
        _ => null,
    };
}
