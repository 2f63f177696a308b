/*
 * Plans, checks and applies the internal, external and Autodiscover hostnames of Exchange virtual
 * directories. Servers and service kinds are tick lists, and the host fields are suggested from
 * the URLs read by Refresh. Preview turns the inputs into a NamespacePlan through BuildPlan, fills
 * Changes from VirtualDirectoryService.Plan and reports whether each server's IIS certificate
 * covers the names. Apply is enabled only after a preview with changes, and each host, option or
 * tick edit clears PreviewReady, so the applied changes match the ones shown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;

namespace ExchangeCertManager.ViewModels;

/// <summary>
/// Manage Exchange URLs: every virtual directory's internal and external URL, with planning
/// that keeps each certificate valid before applying.
/// </summary>
public sealed partial class UrlsViewModel : PageViewModel
{
    /// <summary>
    /// Set by Load, so OnShown reads the directories by itself only until the first load; after
    /// that Refresh must be run by hand.
    /// </summary>
    private bool _loaded;

    public UrlsViewModel(MainViewModel main) : base(main)
    {
        // Adds one pick per URL kind from the service, then Outlook Anywhere and the Autodiscover
        // SCP, all ticked. The keys are compared as literal strings in Load, Suggest and
        // BuildPlan, so "Autodiscover" must stay as written.
        foreach (var kind in VirtualDirectoryService.UrlKinds)
            Kinds.Add(new VdirKindPick(kind.Key, kind.Key, true));
        Kinds.Add(new VdirKindPick("Outlook Anywhere", "Outlook Anywhere", true));
        Kinds.Add(new VdirKindPick("Autodiscover", "Autodiscover SCP", true));
        // Subscribing makes ticking or unticking any service clear the preview.
        foreach (var kind in Kinds) kind.PropertyChanged += OnPickChanged;
    }

    public override string Title => "Virtual directories";
    public override string Subtitle =>
        "The URLs clients use, on every server: OWA, ECP, EWS, ActiveSync, OAB, MAPI, Outlook Anywhere " +
        "and the Autodiscover SCP. Set one namespace everywhere, check the certificate covers it, then apply.";

    public ObservableCollection<VdirEntry> Entries { get; } = new();
    public ObservableCollection<SelectableServer> Servers { get; } = new();
    public ObservableCollection<VdirKindPick> Kinds { get; } = new();
    public ObservableCollection<VdirChange> Changes { get; } = new();

    /// <summary>
    /// EffectiveExternal reads these three values, so each of them raises its change notice.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffectiveExternal))]
    private string _internalHost = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffectiveExternal))]
    private string _externalHost = "";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(EffectiveExternal))]
    private bool _sameAsInternal = true;
    [ObservableProperty]
    private string _autodiscoverHost = "";
    [ObservableProperty] private bool _setInternal = true;
    [ObservableProperty] private bool _setExternal = true;
    [ObservableProperty] private bool _ecpExternalBlank;

    /// <summary>
    /// PreviewReady drives both HasPreview and whether the Apply command can run.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasPreview)), NotifyCanExecuteChangedFor(nameof(ApplyCommand))]
    private bool _previewReady;
    [ObservableProperty] private string _coverage = "";
    [ObservableProperty] private string _coverageState = "Info";
    [ObservableProperty] private string _previewSummary = "";

    public bool HasPreview => PreviewReady;
    public string EffectiveExternal => SameAsInternal ? InternalHost : ExternalHost;

    partial void OnInternalHostChanged(string value) => PreviewReady = false;
    partial void OnExternalHostChanged(string value) => PreviewReady = false;
    partial void OnSameAsInternalChanged(bool value) => PreviewReady = false;
    partial void OnAutodiscoverHostChanged(string value) => PreviewReady = false;
    partial void OnSetInternalChanged(bool value) => PreviewReady = false;
    partial void OnSetExternalChanged(bool value) => PreviewReady = false;
    partial void OnEcpExternalBlankChanged(bool value) => PreviewReady = false;
    // Ticking or unticking a server or a service changes the plan too.
    private void OnPickChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => PreviewReady = false;

    public override void OnShown()
    {
        // The picks are rebuilt only when the server count differs, so existing ticks are kept
        // between visits; new picks start ticked and clear the preview when changed.
        if (Servers.Count != State.Servers.Count)
        {
            Servers.Clear();
            foreach (var s in State.Servers)
            {
                var pick = new SelectableServer(s, true);
                pick.PropertyChanged += OnPickChanged;
                Servers.Add(pick);
            }
        }
        // Loads automatically only once, and only on a live connection with nothing else running.
        if (!_loaded && State.IsConnected && !State.IsDemo && !State.IsBusy)
            RefreshCommand.Execute(null);
    }

    [RelayCommand]
    private Task RefreshAsync() => State.RunAsync("Reading the virtual directories", async () =>
    {
        // Without a Vdirs service nothing is read and Entries is left as it was.
        if (State.Vdirs is null) return;
        Load(await State.Vdirs.GetAsync(State.Servers));
    });

    public void Load(IEnumerable<VdirEntry> entries)
    {
        Entries.Clear();
        // Sorted by server, then ordinary kinds (key 0) before Outlook Anywhere (8) and
        // Autodiscover (9), then by kind name; on one server EWS and OWA come first, then Outlook
        // Anywhere, then Autodiscover.
        foreach (var e in entries.OrderBy(e => e.Server)
            .ThenBy(e => e.Kind == "Autodiscover" ? 9 : e.Kind == "Outlook Anywhere" ? 8 : 0)
            .ThenBy(e => e.Kind))
            Entries.Add(e);
        _loaded = true;
        PreviewReady = false;
        // Suggests only while the internal host is empty, so a reload, including the read-back
        // after Apply, does not overwrite a host already entered.
        if (InternalHost.Length == 0) Suggest();
    }

    /// <summary>Suggest the namespace currently in use: the most common hostname.</summary>
    private void Suggest()
    {
        // Autodiscover entries are left out because the SCP has its own hostname, suggested below.
        var external = MostCommonHost(Entries.Where(e => e.Kind != "Autodiscover")
            .Select(e => VirtualDirectoryService.HostOf(e.External)));
        var serverNames = State.Servers.Select(s => s.Fqdn.ToLowerInvariant()).ToHashSet();
        // Hosts equal to a server's FQDN or short name are skipped, so the suggestion is a shared
        // namespace rather than one server's name.
        var internalHost = MostCommonHost(Entries.Where(e => e.Kind != "Autodiscover")
            .Select(e => VirtualDirectoryService.HostOf(e.Internal))
            .Where(h => !serverNames.Contains(h) &&
                        !State.Servers.Any(s => s.Name.Equals(h, StringComparison.OrdinalIgnoreCase))));
        // Whichever side has no host takes the other's; with neither, both become empty.
        // SameAsInternal is ticked when the two match ignoring case.
        var basis = external ?? internalHost ?? "";
        InternalHost = internalHost ?? basis;
        ExternalHost = external ?? basis;
        SameAsInternal = string.Equals(InternalHost, ExternalHost, StringComparison.OrdinalIgnoreCase);

        var autodiscover = MostCommonHost(Entries.Where(e => e.Kind == "Autodiscover")
            .Select(e => VirtualDirectoryService.HostOf(e.Internal))
            .Where(h => !serverNames.Contains(h)));
        // Fallback is "autodiscover" plus everything from the first dot, so mail.contoso.com gives
        // autodiscover.contoso.com; a basis with no dot, or starting with one, gives an empty
        // host.
        var dot = basis.IndexOf('.');
        AutodiscoverHost = autodiscover ?? (dot > 0 ? "autodiscover" + basis.Substring(dot) : "");
    }

    /// <summary>The most common non-empty host in a set; ties go to the first seen.</summary>
    internal static string? MostCommonHost(IEnumerable<string> hosts) =>
        hosts.Where(h => h.Length > 0).GroupBy(h => h).OrderByDescending(g => g.Count()).Select(g => g.Key).FirstOrDefault();

    private NamespacePlan? BuildPlan(out string? error)
    {
        error = null;
        // Hosts are trimmed and lowered before they are validated and put in the plan.
        var internalHost = InternalHost.Trim().ToLowerInvariant();
        var external = EffectiveExternal.Trim().ToLowerInvariant();
        var autodiscover = AutodiscoverHost.Trim().ToLowerInvariant();

        if (!SetInternal && !SetExternal)
        {
            error = "Choose internal URLs, external URLs or both."; return null;
        }
        var names = new List<string>();
        if (SetInternal) names.Add(internalHost);
        if (SetExternal) names.Add(external);
        // The Autodiscover name is checked only when that service is ticked, internal URLs are
        // being set and a host was entered; Preview uses the same rule to list names.
        if (Kinds.Any(k => k.Key == "Autodiscover" && k.IsSelected) && SetInternal && autodiscover.Length > 0) names.Add(autodiscover);
        // The assignment inside the test both stores the validation message and stops on it.
        if ((error = ValidateNames(names, false)) != null) return null;

        var servers = Servers.Where(s => s.IsSelected).Select(s => s.Name).ToList();
        var kinds = Kinds.Where(k => k.IsSelected).Select(k => k.Key).ToList();
        if (servers.Count == 0 || kinds.Count == 0)
        {
            error = "Tick at least one server and one service."; return null;
        }
        return new NamespacePlan
        {
            InternalHost = internalHost,
            ExternalHost = external,
            AutodiscoverHost = autodiscover,
            SetInternal = SetInternal,
            SetExternal = SetExternal,
            EcpExternalBlank = EcpExternalBlank,
            Servers = servers,
            Kinds = kinds
        };
    }

    [RelayCommand]
    private void Preview()
    {
        var plan = BuildPlan(out var error);
        // Every path in BuildPlan that returns null sets an error first.
        if (plan is null) { AppState.Inform(error!); return; }

        Changes.Clear();
        // Changes is replaced with the plan worked out against the current entries.
        foreach (var c in VirtualDirectoryService.Plan(Entries, plan)) Changes.Add(c);

        var names = new List<string>();
        if (plan.SetInternal) names.Add(plan.InternalHost);
        if (plan.SetExternal) names.Add(plan.ExternalHost);
        if (plan.Kinds.Contains("Autodiscover") && plan.SetInternal && plan.AutodiscoverHost.Length > 0) names.Add(plan.AutodiscoverHost);
        // Removes repeats, so a shared internal and external mail.contoso.com is checked and
        // listed once.
        names = names.Distinct().ToList();

        var problems = new List<string>();
        foreach (var server in plan.Servers)
        {
            // Takes the first non-self-signed certificate in the inventory that is installed on
            // this server with IIS among its services.
            var iis = State.Inventory.FirstOrDefault(g => !g.IsSelfSigned &&
                g.Installs.Any(i => i.Server.Equals(server, StringComparison.OrdinalIgnoreCase) &&
                                    i.Services.Contains("IIS", StringComparison.OrdinalIgnoreCase)));
            if (iis is null) { problems.Add($"{server}: no CA-issued certificate is assigned to IIS"); continue; }
            // Collects the planned names that HealthService.Covers says the certificate's domains
            // do not cover.
            var missing = names.Where(n => !HealthService.Covers(iis.Domains, n)).ToList();
            if (missing.Count > 0)
                problems.Add($"{server}: {iis.CommonName} doesn't cover {string.Join(", ", missing)}");
        }
        Coverage = problems.Count == 0
            ? $"The IIS certificate on every ticked server covers {string.Join(", ", names)}."
            : "Clients will get certificate warnings for these names until the certificate covers them:\n" +
              string.Join("\n", problems);
        CoverageState = problems.Count == 0 ? "Ok" : "Warning";

        // The internal-name warning is added only when external URLs are set, and it forces the
        // Warning state.
        var internalWarning = PageViewModel.InternalNameWarning(names);
        if (internalWarning != null && plan.SetExternal)
        {
            Coverage = Coverage + "\n" + internalWarning;
            CoverageState = "Warning";
        }

        PreviewSummary = Changes.Count == 0
            ? "Nothing to change: every ticked URL already matches."
            : $"{Changes.Count} change(s) across " +
              $"{Changes.Select(c => c.Entry.Server).Distinct().Count()} server(s). Nothing has changed yet.";
        PreviewReady = true;
    }

    /// <summary>
    /// Needs a current preview with at least one change. Editing any host or option, or ticking a
    /// server or a service, clears PreviewReady.
    /// </summary>
    private bool CanApply() => PreviewReady && Changes.Count > 0;

    [RelayCommand(CanExecute = nameof(CanApply))]
    private async Task ApplyAsync()
    {
        // Stops when RequireLive returns false.
        if (!State.RequireLive()) return;
        var warning = CoverageState == "Warning"
            ? "\n\nThe certificate doesn't cover every name yet (see the preview)." : "";
        if (!AppState.Confirm(
                $"Apply {Changes.Count} change(s) to the virtual directories?{warning}\n\n" +
                "Outlook and phones pick up new URLs through Autodiscover, which can take a few hours.",
                "Apply URLs")) return;

        // The copy is what gets applied and what the final counts are taken from.
        var changes = Changes.ToList();
        var failed = new List<(VdirChange Change, string Error)>();
        // If RunAsync returns false, no summary is shown.
        if (!await State.RunAsync("Applying the URLs", async () =>
        {
            var progress = new Progress<string>(t => State.SetBusyText(t));
            failed = await State.Vdirs!.ApplyAsync(changes, progress);
            State.SetBusyText("Reading them back");
            // Reading back calls Load, which clears PreviewReady, so Apply stays disabled until a
            // new preview.
            Load(await State.Vdirs!.GetAsync(State.Servers));
        })) return;

        // With 12 changes of which 2 failed, the message reads "10 of 12 applied" and lists the
        // two with their errors.
        if (failed.Count == 0)
            AppState.Inform("Done. Update DNS (internal and public) to point the names at Exchange or your load " +
                            "balancer if you haven't already, then run the Health check.");
        else
            AppState.Inform($"{changes.Count - failed.Count} of {changes.Count} applied. These failed:\n\n" +
                            string.Join("\n", failed.Select(f => $"{f.Change.Entry.Server} {f.Change.Entry.Label}: {f.Error}")));
    }
}
