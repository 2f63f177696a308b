/*
 * Reads Exchange accepted domains and email address policies, adds new domains, plans and runs a
 * change of the default domain, and checks and retires an old domain. Every successful change ends
 * by reading both lists again and passing them to Load, which refills the collections and seeds
 * the domain picks. PreviewPlan builds Steps and stores the chosen policy and templates;
 * ApplyPlanAsync replays those stored values, not fresh ones. Changing any plan input clears
 * PlanReady, so Apply only runs a preview that matches the current choices. CheckUsageAsync stores
 * a DomainUsage report in Usage, DescribeUsage turns it into text, and both remove commands act on
 * that stored report.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Services;

namespace ExchangeCertManager.ViewModels;

/// <summary>
/// Which accepted domains Exchange handles mail for, and changing the default domain: what the email address policy gives people.
/// </summary>
public sealed partial class DomainsViewModel : PageViewModel
{
    public override string Title => "Accepted domains";

    public override string Subtitle =>
        "The domains Exchange accepts mail for, and the address policy that gives everyone their addresses. " +
        "Change the default domain and retire an old one (such as the AD domain) in the order Exchange needs, with a preview first. " +
        "The Microsoft 365 (onmicrosoft.com) domains are never changed.";

    /// <summary>
    /// Holds every accepted domain, including the Microsoft 365 ones, so lookups by name here also
    /// find those.
    /// </summary>
    public ObservableCollection<AcceptedDomainInfo> Domains { get; } = new();

    public ObservableCollection<AddressPolicyInfo> Policies { get; } = new();

    /// <summary>
    /// Only non-Microsoft domain names, so the Microsoft 365 domains can never be chosen as target,
    /// drop or retire picks.
    /// </summary>
    public ObservableCollection<string> DomainNames { get; } = new();

    /// <summary>
    /// Set true only by PreviewPlan and cleared by any plan input change and by Load; together with
    /// a non-empty Steps it enables ApplyPlanCommand.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasPlan))]
    [NotifyCanExecuteChangedFor(nameof(ApplyPlanCommand))]
    private bool _planReady;

    /// <summary>
    /// Null until Load seeds it with the current default domain.
    /// </summary>
    [ObservableProperty]
    private string _targetDomain;

    /// <summary>
    /// Optional; null or empty means no domain is dropped from the policy templates.
    /// </summary>
    [ObservableProperty]
    private string _dropDomain;

    // --- Add a domain ---

    [ObservableProperty]
    private string _newDomain = "";

    [ObservableProperty]
    private string _newDomainType = "Authoritative";

    /// <summary>
    /// Rebuilt on each preview; ApplyPlanAsync reads the command text of these steps to decide
    /// which changes to make.
    /// </summary>
    public ObservableCollection<DomainStep> Steps { get; } = new();

    public IReadOnlyList<string> DomainTypes { get; } = new[] { "Authoritative", "InternalRelay", "ExternalRelay" };

    [ObservableProperty]
    private bool _keepOldAsSecondary = true;

    [ObservableProperty]
    private bool _applyPolicyNow = true;

    [ObservableProperty]
    private string _planSummary = "";

    /// <summary>
    /// Latest usage report for RetireDomain, or null when no check has been made for the current
    /// pick.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasUsage))]
    private DomainUsage _usage;

    [ObservableProperty]
    private string _retireDomain;

    [ObservableProperty]
    private string _usageText = "";

    /// <summary>Warning when the retirement can't be recommended, Ok otherwise.</summary>
    [ObservableProperty]
    private string _usageState = "Info";

    /// <summary>
    /// Templates computed at preview time; Apply sends exactly these, so it does what the user saw.
    /// </summary>
    private List<string> _planTemplates = new();

    /// <summary>
    /// Set by Load so OnShown refreshes only until a first load succeeds.
    /// </summary>
    private bool _loaded;

    /// <summary>
    /// Policy the current preview was built for; while it is null, Apply does nothing.
    /// </summary>
    private AddressPolicyInfo _planPolicy;

    public DomainsViewModel(MainViewModel main) : base(main) { }

    public bool HasPlan => PlanReady;

    public bool HasUsage => Usage != null;

    public bool CanRemoveAddresses => Usage?.Secondary is { Count: > 0 };

    public bool CanRemoveDomain => Usage is { CanRemove: true };

    /// <summary>
    /// Each plan input change invalidates the preview, forcing a new PreviewPlan before Apply.
    /// </summary>
    partial void OnTargetDomainChanged(string value) => PlanReady = false;

    partial void OnKeepOldAsSecondaryChanged(bool value) => PlanReady = false;

    partial void OnDropDomainChanged(string value) => PlanReady = false;

    partial void OnApplyPolicyNowChanged(bool value) => PlanReady = false;

    /// <summary>
    /// Both Remove flags are computed from Usage, so the UI has to be told they changed with it.
    /// </summary>
    partial void OnUsageChanged(DomainUsage value)
    {
        OnPropertyChanged(nameof(CanRemoveAddresses));
        OnPropertyChanged(nameof(CanRemoveDomain));
    }

    /// <summary>
    /// A report for the previous domain must not drive the Remove buttons for a new pick, so it is
    /// discarded.
    /// </summary>
    partial void OnRetireDomainChanged(string value)
    {
        Usage = null;
        UsageText = "";
    }

    public override void OnShown()
    {
        // Loads automatically only on a live, non-demo connection that is idle, and only until the
        // first load has happened.
        if (!_loaded && State.IsConnected && !State.IsDemo && !State.IsBusy)
        {
            RefreshCommand.Execute(null);
        }
    }

    [RelayCommand]
    private Task RefreshAsync()
        => State.RunAsync("Reading accepted domains and address policies", async () =>
        {
            // Without a domain service nothing is loaded and _loaded stays false, so the next
            // showing tries again.
            if (State.Domains == null)
            {
                return;
            }

            var domains = await State.Domains.GetDomainsAsync();
            var policies = await State.Domains.GetPoliciesAsync();
            Load(domains, policies);
        });

    /// <summary>Refills the lists and picks the defaults: the current default domain and an internal-looking one to retire.</summary>
    public void Load(IEnumerable<AcceptedDomainInfo> domains, IEnumerable<AddressPolicyInfo> policies)
    {
        Domains.Clear();
        foreach (var domain in domains)
        {
            Domains.Add(domain);
        }

        Policies.Clear();
        foreach (var policy in policies)
        {
            Policies.Add(policy);
        }

        DomainNames.Clear();
        // Microsoft 365 domains stay in Domains but are kept out of the pickable names.
        foreach (var domain in Domains.Where(d => !d.IsMicrosoft))
        {
            DomainNames.Add(domain.DomainName);
        }

        _loaded = true;
        // A reload can change defaults and templates, so any earlier preview no longer applies.
        PlanReady = false;
        var defaultDomain = Domains.FirstOrDefault(d => d.Default)?.DomainName;
        // ??= keeps a pick the user already made; only a null target becomes the current default,
        // e.g. contoso.com.
        TargetDomain ??= defaultDomain;
        // Suggests the first pickable name other than the target that LooksInternal accepts, such
        // as example.local; if none matches, the pick stays null.
        RetireDomain ??= DomainNames.FirstOrDefault(d => d != TargetDomain && LooksInternal(d));
    }

    /// <summary>Domains that shouldn't be anyone's primary address.</summary>
    public static bool LooksInternal(string domain) =>
        domain.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
        || domain.EndsWith(".lan", StringComparison.OrdinalIgnoreCase)
        || domain.EndsWith(".internal", StringComparison.OrdinalIgnoreCase)
        || domain.EndsWith(".corp", StringComparison.OrdinalIgnoreCase)
        || domain.StartsWith("ad.", StringComparison.OrdinalIgnoreCase)
        || domain.StartsWith("corp.", StringComparison.OrdinalIgnoreCase)
        || domain.StartsWith("int.", StringComparison.OrdinalIgnoreCase)
        || domain.StartsWith("internal.", StringComparison.OrdinalIgnoreCase);

    [RelayCommand]
    private async Task AddDomainAsync()
    {
        if (!State.RequireLive())
        {
            return;
        }

        // Normalises input, e.g. " Contoso.COM. " becomes "contoso.com", before validating it as
        // one name with no wildcard.
        var domain = NewDomain.Trim().TrimEnd('.').ToLowerInvariant();
        var error = ValidateNames([domain], allowWildcard: false);
        if (error != null)
        {
            AppState.Inform(error);
            return;
        }

        // Exact ordinal comparison against the names loaded from the server.
        if (Domains.Any(d => d.DomainName == domain))
        {
            AppState.Inform($"{domain} is already an accepted domain.");
            return;
        }

        if (DomainService.IsMicrosoftDomain(domain))
        {
            AppState.Inform("Microsoft 365 domains are added by the Hybrid Configuration Wizard, not here.");
            return;
        }

        if (!AppState.Confirm(
            $"Add {domain} as an {NewDomainType} accepted domain?\n\n" +
            $"New-AcceptedDomain -Name {domain} -DomainName {domain} -DomainType {NewDomainType}",
            "Please confirm"))
        {
            return;
        }

        // Clearing the box and logging success happen only when RunAsync reports success; the
        // reload inside makes the new domain appear in the lists.
        if (await State.RunAsync($"Adding {domain}", async () =>
        {
            await State.Domains.AddDomainAsync(domain, NewDomainType);
            var domains = await State.Domains.GetDomainsAsync();
            var policies = await State.Domains.GetPoliciesAsync();
            Load(domains, policies);
        }))
        {
            NewDomain = "";
            Log.Success($"{domain} added. Remember its MX and SPF records in public DNS if it's going to receive mail.");
        }
    }

    [RelayCommand]
    private void PreviewPlan()
    {
        // Trimmed and lowercased, so it must match a loaded DomainName in lowercase.
        var target = TargetDomain?.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(target))
        {
            AppState.Inform("Choose the domain that should be everyone's primary address.");
            return;
        }

        var policy = Policies.FirstOrDefault(p => p.IsDefault);
        if (policy == null)
        {
            AppState.Inform("There's no default email address policy to change.");
            return;
        }

        // The drop pick is lowercased but not trimmed before comparing with the target.
        string drop = string.IsNullOrEmpty(DropDomain) ? null : DropDomain.ToLowerInvariant();
        if (drop == target)
        {
            AppState.Inform("The domain to drop can't be the new primary domain.");
            return;
        }

        // The kept pick can be gone from a reloaded list, for example once it has been retired.
        var domain = Domains.FirstOrDefault(d => d.DomainName == target);
        if (domain == null)
        {
            AppState.Inform($"{target} is no longer an accepted domain. Choose the domain that should be everyone's primary address.");
            return;
        }

        Steps.Clear();
        // The make-default step is added only when the target is not already the default.
        if (!domain.Default)
        {
            Steps.Add(new DomainStep(
                $"Make {target} the default accepted domain",
                $"Set-AcceptedDomain -Identity '{domain.Name}' -MakeDefault $true"));
        }

        _planPolicy = policy;
        // The policy step is added only when the new list differs from the current templates,
        // compared element by element, in order and case-sensitively.
        _planTemplates = DomainService.NewTemplates(policy, target, KeepOldAsSecondary, drop);
        bool changed = !_planTemplates.SequenceEqual(policy.Templates, StringComparer.Ordinal);
        if (changed)
        {
            Steps.Add(new DomainStep(
                $"Set the '{policy.Name}' policy to {string.Join(", ", _planTemplates)}",
                $"Set-EmailAddressPolicy -Identity '{policy.Name}' -EnabledEmailAddressTemplates {string.Join(",", _planTemplates.Select(t => $"'{t}'"))}"));
        }

        // Applying the policy is planned only when asked for and when the default or the templates
        // actually change.
        if (ApplyPolicyNow && (changed || !domain.Default))
        {
            // The text drops the first five characters of the first template, e.g.
            // SMTP:@contoso.com is shown as @contoso.com.
            Steps.Add(new DomainStep(
                $"Apply the policy: everyone it covers gets {_planTemplates[0][5..]} as their primary address (existing addresses are kept)",
                $"Update-EmailAddressPolicy -Identity '{policy.Name}'"));
        }

        // With no steps PlanReady still becomes true, but CanApplyPlan also needs at least one
        // step, so Apply stays disabled.
        PlanSummary = Steps.Count == 0
            ? $"Nothing to change: {target} is already the default domain and the default policy already uses it."
            : $"{Steps.Count} step(s), in this order. Nothing has changed yet." +
              (ApplyPolicyNow ? " Applying the policy updates every mailbox, group and contact it covers, which can take a while in a big organisation." : " The policy won't be applied yet: run Update-EmailAddressPolicy later, or tick 'Apply it now'.");
        PlanReady = true;
    }

    private bool CanApplyPlan() => PlanReady && Steps.Count > 0;

    [RelayCommand(CanExecute = nameof(CanApplyPlan))]
    private async Task ApplyPlanAsync()
    {
        if (!State.RequireLive() || _planPolicy == null)
        {
            return;
        }

        if (!AppState.Confirm(
            $"Run these {Steps.Count} step(s)?\n\n" +
            string.Join("\n", Steps.Select((s, i) => $"{i + 1}. {s.Text}")),
            "Change the default domain"))
        {
            return;
        }

        // Target, policy, templates and steps are captured up front so the run uses the plan as
        // confirmed, even though Load inside it changes the lists.
        var target = TargetDomain.ToLowerInvariant();
        var policy = _planPolicy;
        var templates = _planTemplates;
        var steps = Steps.ToList();
        bool ok = await State.RunAsync("Changing the default domain", async () =>
        {
            var domains = State.Domains;
            var domain = Domains.First(x => x.DomainName == target);
            // The default step is decided from the loaded list again, not from the step text.
            if (!domain.Default)
            {
                State.SetBusyText($"Making {target} the default");
                await domains.MakeDefaultAsync(domain.Name);
            }

            // The order here is fixed: default domain, then templates, then applying the policy,
            // whatever order Steps lists them in.
            if (steps.Any(s => s.Command.StartsWith("Set-EmailAddressPolicy", StringComparison.Ordinal)))
            {
                State.SetBusyText("Updating the address policy");
                await domains.SetTemplatesAsync(policy.Name, templates);
            }

            if (steps.Any(s => s.Command.StartsWith("Update-EmailAddressPolicy", StringComparison.Ordinal)))
            {
                State.SetBusyText("Applying the address policy (this can take a while)");
                await domains.ApplyPolicyAsync(policy.Name);
            }

            // Reloading picks up the new default and templates; Load also clears PlanReady.
            var after = await domains.GetDomainsAsync();
            var policies = await domains.GetPoliciesAsync();
            Load(after, policies);
        });
        if (ok)
        {
            PlanReady = false;
            AppState.Inform($"Done. {target} is now the default domain and everyone's primary address.\n\n" +
                            "To retire the old domain, use 'Retire a domain' below: it checks who still uses it first.");
        }
    }

    [RelayCommand]
    private async Task CheckUsageAsync()
    {
        if (!State.RequireLive())
        {
            return;
        }

        var domain = RetireDomain?.ToLowerInvariant();
        if (string.IsNullOrEmpty(domain))
        {
            AppState.Inform("Choose the domain to retire.");
            return;
        }

        var def = Domains.FirstOrDefault(d => d.DomainName == domain);
        // The current default cannot be retired; a name not found in the list is still checked.
        if (def is { Default: true })
        {
            AppState.Inform($"{domain} is the default domain. Make another domain the default first (Change the default domain, above).");
            return;
        }

        // Stays null if the run fails, and then the previous report and text are left as they
        // were.
        DomainUsage usage = null;
        await State.RunAsync($"Checking who uses {domain}", async () =>
        {
            // Progress messages from the check are shown as the busy text.
            usage = await State.Domains.CheckUsageAsync(domain, new Progress<string>(State.SetBusyText));
        });
        if (usage == null)
        {
            return;
        }

        Usage = usage;
        DescribeUsage();
    }

    /// <summary>Turns the usage report into the text box underneath and the warning/ok state.</summary>
    private void DescribeUsage()
    {
        var u = Usage;
        var lines = new List<string>();
        // Each kind of usage adds one paragraph; an empty list means nothing was found.
        if (u.Policies.Count > 0)
        {
            lines.Add($"Address policies that still use it: {string.Join(", ", u.Policies)}. " +
                      "Change the default domain above with this domain in 'Drop', or edit these policies, first.");
        }

        if (u.Primary.Count > 0)
        {
            // Names only the first eight recipients and adds an ellipsis when there are more.
            lines.Add($"{u.Primary.Count} recipient(s) still have it as their primary address: " +
                      $"{string.Join(", ", u.Primary.Take(8).Select(p => $"{p.Name} ({p.Type})"))}{(u.Primary.Count > 8 ? "…" : "")}. " +
                      "Apply the address policy, or give them another primary address, first.");
        }

        if (u.Secondary.Count > 0)
        {
            lines.Add($"{u.Secondary.Count} recipient(s) have a secondary address in it (for example {string.Join(", ", u.Secondary.Take(3).Select(s => s.Address))}). " +
                      "Mail to those addresses stops once the domain is removed. Remove the addresses first if nothing uses them.");
        }

        if (u.Connectors.Count > 0)
        {
            lines.Add($"Send connectors that mention it: {string.Join(", ", u.Connectors)}. Check them by hand.");
        }

        if (lines.Count == 0)
        {
            lines.Add($"Nothing uses {u.Domain}: no policies, no primary or secondary addresses. It can be removed.");
        }
        else if (u.CanRemove)
        {
            lines.Add("It can be removed now; the warnings above are worth a look first.");
        }

        UsageText = string.Join("\n\n", lines);
        // Error when the service says it can't be removed; otherwise Warning if there is more than
        // one line or any secondary address or connector, else Ok. E.g. policies only gives two
        // lines and Warning; nothing found gives one line and Ok.
        UsageState = !u.CanRemove ? "Error" : lines.Count > 1 || u.Secondary.Count > 0 || u.Connectors.Count > 0 ? "Warning" : "Ok";
        OnPropertyChanged(nameof(CanRemoveAddresses));
        OnPropertyChanged(nameof(CanRemoveDomain));
    }

    [RelayCommand]
    private async Task RemoveAddressesAsync()
    {
        // Runs only on a live connection and when the stored report lists secondary addresses,
        // which are bound to secondary.
        if (!State.RequireLive() || Usage?.Secondary is not { Count: > 0 } secondary)
        {
            return;
        }

        if (!AppState.Confirm(
            $"Remove {secondary.Count} secondary address(es) in {Usage.Domain}?\n\n" +
            string.Join("\n", secondary.Take(12).Select(s => $"{s.Name}: {s.Address}")) +
            (secondary.Count > 12 ? "\n…" : "") +
            "\n\nPrimary addresses aren't touched. Mail to these addresses will bounce afterwards.",
            "Remove addresses"))
        {
            return;
        }

        // The report is captured because Usage is replaced inside the run.
        var usage = Usage;
        List<string> failed = new();
        await State.RunAsync("Removing addresses", async () =>
        {
            // Returns the recipients that couldn't be changed; the usage is then checked again,
            // without progress, so the text reflects what is left.
            failed = await State.Domains.RemoveSecondaryAddressesAsync(usage, new Progress<string>(State.SetBusyText));
            State.SetBusyText("Checking again");
            var fresh = await State.Domains.CheckUsageAsync(usage.Domain);
            Usage = fresh;
        });
        // Re-renders whichever report Usage holds, the fresh one after a successful run.
        if (Usage != null)
        {
            DescribeUsage();
        }

        // At most fifteen failures are listed.
        if (failed.Count > 0)
        {
            AppState.Inform($"{failed.Count} couldn't be changed:\n\n{string.Join("\n", failed.Take(15))}");
        }
    }

    [RelayCommand]
    private async Task RemoveDomainAsync()
    {
        // Only a stored report that says the domain can be removed allows this.
        if (!State.RequireLive() || Usage is not { CanRemove: true } usage)
        {
            return;
        }

        // The domain must still be in the loaded list, because its Name, not the domain name, is
        // passed to the service.
        var domain = Domains.FirstOrDefault(d => d.DomainName == usage.Domain);
        if (domain == null)
        {
            return;
        }

        if (domain.IsMicrosoft)
        {
            AppState.Inform("Microsoft 365 domains aren't removed here.");
            return;
        }

        // Secondary addresses don't stop removal but are mentioned in the confirmation.
        string extra = usage.Secondary.Count > 0
            ? $"\n\n{usage.Secondary.Count} recipient(s) still have a secondary address in it; mail to those will bounce."
            : "";
        if (!AppState.Confirm(
            $"Remove the accepted domain {usage.Domain}?{extra}\n\n" +
            $"Remove-AcceptedDomain -Identity '{domain.Name}'",
            "Remove accepted domain"))
        {
            return;
        }

        if (await State.RunAsync("Removing " + usage.Domain, async () =>
        {
            await State.Domains.RemoveDomainAsync(domain.Name);
            var domains = await State.Domains.GetDomainsAsync();
            var policies = await State.Domains.GetPoliciesAsync();
            Load(domains, policies);
        }))
        {
            Log.Success($"{usage.Domain} removed from the accepted domains");
            // Clears the pick and the report for the removed domain; OnRetireDomainChanged also
            // clears the usage text when the pick changes.
            RetireDomain = null;
            Usage = null;
        }
    }
}
