/*
 * Lists every certificate group held in the shared state as a filtered view, narrowed by the
 * search box and the self-signed toggle, and runs actions on the one selected. Picking a group
 * rebuilds the server ticks and the service ticks, and the assign and remove commands later read
 * those ticks back. The long-running commands run inside State.RunAsync, then reload the inventory
 * and reselect by thumbprint, because a reload replaces the group objects. Renew and deploy only
 * prefill another page and navigate to it.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;
using ExchangeCertManager.Views;
using Microsoft.Win32;

namespace ExchangeCertManager.ViewModels;

/// <summary>The certificate store across every server, one row per certificate. Selecting one
/// opens the actions that apply to it: assign services to servers, renew, export, remove.</summary>
public sealed partial class InventoryViewModel : PageViewModel
{
    public InventoryViewModel(MainViewModel main) : base(main)
    {
        // The view wraps State.Inventory directly, so anything that replaces or changes that
        // collection needs Items.Refresh before the filter runs again.
        Items = new ListCollectionView(State.Inventory) { Filter = Include };
    }

    public override string Title => "Certificates";
    public override string Subtitle =>
        "Every certificate across your Exchange servers. Select one to assign services, renew, export, deploy or remove it.";

    public ICollectionView Items { get; }

    public bool HasSelection => Selected != null;

    /// <summary>The one you're working with.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelection)),
        NotifyCanExecuteChangedFor(nameof(AssignCommand), nameof(RenewCommand), nameof(ExportCommand),
            nameof(DeployCommand), nameof(RemoveCommand), nameof(CopyThumbprintCommand))]
    private CertificateGroup? _selected;

    /// <summary>The services it's currently configured for, tickable for assignment.</summary>
    public ServiceSelection Services { get; } = new();

    /// <summary>Every Exchange server, ticked where the certificate already is.</summary>
    public ObservableCollection<SelectableServer> AssignServers { get; } = new();

    [ObservableProperty] private string _search = "";
    [ObservableProperty] private bool _showSelfSigned;

    /// <summary>
    /// This is computed on every read and raises no change of its own, so callers notify it after
    /// each reload.
    /// </summary>
    public string Summary
    {
        get
        {
            // Only groups that are both assigned to services and not self-signed count as in use,
            // and the expiring figure is taken from that same subset.
            var inUse = State.Inventory.Where(g => g.HasServices && !g.IsSelfSigned).ToList();
            return $"{State.Inventory.Count} certificates · {inUse.Count} CA-issued in use · {inUse.Count(g => g.DaysLeft is < 60)} expiring within 60 days";
        }
    }

    public override void OnShown()
    {
        // The page may have been away while another page changed the inventory, so the filter and
        // the summary are re-evaluated on each return.
        Items.Refresh();
        OnPropertyChanged(nameof(Summary));
    }

    private bool Include(object o)
    {
        if (o is not CertificateGroup g) return false;
        // Self-signed certificates stay hidden until the toggle is on, except the Auth
        // certificate, which is always listed.
        if (!ShowSelfSigned && g.IsSelfSigned && !g.IsAuthCertificate) return false;
        // An empty search lets through every group that survived the self-signed check.
        if (Search.Length == 0) return true;
        // A case-insensitive substring match on any of four fields, so typing "mail" also finds a
        // subject containing "Mail".
        return g.Subject.Contains(Search, StringComparison.OrdinalIgnoreCase)
            || g.DomainsText.Contains(Search, StringComparison.OrdinalIgnoreCase)
            || g.Thumbprint.Contains(Search, StringComparison.OrdinalIgnoreCase)
            || g.FriendlyName.Contains(Search, StringComparison.OrdinalIgnoreCase);
    }

    partial void OnShowSelfSignedChanged(bool value) => Items.Refresh();
    partial void OnSearchChanged(string value) => Items.Refresh();

    partial void OnSelectedChanged(CertificateGroup? value)
    {
        // Tick the servers it's installed on now, and the services it's configured for. You then
        // add whatever is missing.
        AssignServers.Clear();
        // Clearing first means a null selection leaves no server rows behind.
        if (value is null) return;

        // Each install adds a row, but only if its server name matches a known server, ignoring
        // case. Installs on unknown servers get no row, and every row starts ticked.
        foreach (var install in value.Installs)
            if (State.Servers.FirstOrDefault(s => s.Name.Equals(
                    install.Server, StringComparison.OrdinalIgnoreCase)) is { } info)
                AssignServers.Add(new SelectableServer(info, true));

        // The services from all installs are merged: an install listing "IIS, SMTP" and one
        // listing "IIS" give the pieces IIS, SMTP and IIS.
        Services.Set(value.Installs.SelectMany(i =>
            i.Services.Split(',', StringSplitOptions.TrimEntries)));

        // Nothing configured yet means it's new, so default to the one almost everyone wants.
        if (!value.HasServices) Services.Iis = true;
    }

    /// <summary>
    /// Assign, renew, export and deploy also need the group not to be pending. Remove and copy need
    /// only a selection.
    /// </summary>
    private bool CanUse() => Selected is { IsPending: false };

    [RelayCommand]
    private Task RefreshAsync() => State.RunAsync("Refreshing certificates", async () =>
    {
        // If the thumbprint has gone after the reload, FirstOrDefault gives null, which clears the
        // selection and its server rows.
        var keep = Selected?.Thumbprint;   // work on a copy - refreshing swaps the groups out under us
        await State.RefreshAsync();
        Items.Refresh();
        OnPropertyChanged(nameof(Summary));
        Selected = State.Inventory.FirstOrDefault(g => g.Thumbprint == keep);
    });

    [RelayCommand(CanExecute = nameof(CanUse))]
    private async Task AssignAsync()
    {
        // The command can only run with a selection, so the null-forgiving operator holds here.
        var g = Selected!;
        var services = Services.Selected();
        var servers = AssignServers.Where(s => s.IsSelected).Select(s => s.Name).ToList();

        if (services.Count == 0 || servers.Count == 0)
        {
            AppState.Inform("Pick at least one service and one server.");
            return;
        }

        var smtpWarning = services.Contains("SMTP")
            ? "\n\nThis replaces the default SMTP certificate. If you're hybrid, check the connectors' TlsCertificateName afterwards (the Health page does this)."
            : "";
        if (!AppState.Confirm($"Assign {string.Join(", ", services)} to {g.CommonName} on {string.Join(", ", servers)}?{smtpWarning}", "Please confirm"))
            return;

        await State.RunAsync("Assigning services", async () =>
        {
            // Servers are handled one after another, with the busy text naming each one as it
            // goes.
            foreach (var server in servers)
            {
                State.SetBusyText($"Assigning on {server}");
                await State.Certs.EnableAsync(server, g.Thumbprint, services);
            }
            // The thumbprint is passed so the same certificate is selected again once its group
            // has been rebuilt.
            await RefreshAfterChange(g.Thumbprint);
        });
    }

    [RelayCommand(CanExecute = nameof(CanUse))]
    private void Renew()
    {
        // The target page is prefilled before navigation, so it opens already showing this
        // certificate.
        Main.Request.PrefillFrom(Selected!);
        Main.Navigate("request");
    }

    [RelayCommand(CanExecute = nameof(CanUse))]
    private void Deploy()
    {
        Main.Deploy.Prefill(Selected!);
        Main.Navigate("deploy");
    }

    [RelayCommand(CanExecute = nameof(CanUse))]
    private async Task ExportAsync()
    {
        var g = Selected!;
        // This checks the group-level flag before any dialog opens.
        if (!g.PrivateKeyExportable)
        {
            AppState.Inform("This certificate's private key isn't marked exportable, so Exchange can't export it.");
            return;
        }

        var dialog = new SaveFileDialog { Title = "Export certificate as PFX", Filter = "PFX file (*.pfx)|*.pfx",
            FileName = $"{g.CommonName.Replace("*", "wildcard")}-{DateTime.Now:yyyyMMdd}.pfx" };
        if (dialog.ShowDialog(Application.Current.MainWindow) != true) return;

        var password = PasswordPrompt.Ask("Set a password to protect the exported PFX.", true);
        // A null password means the prompt was cancelled, and nothing is exported.
        if (password == null) return;

        await State.RunAsync("Exporting", async () =>
        {
            // The PFX comes from the first install whose own key is exportable.
            var server = g.Installs.First(i => i.PrivateKeyExportable).Server;
            var bytes = await State.Certs.ExportPfxAsync(server, g.Thumbprint,
                CertificateService.ToSecure(password));
            await File.WriteAllBytesAsync(dialog.FileName, bytes);
            Log.Success($"Exported {g.CommonName} to {dialog.FileName}");
        });
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task RemoveAsync()
    {
        var g = Selected!;
        var servers = AssignServers.Where(s => s.IsSelected).Select(s => s.Name).ToList();
        // The targets are the ticked server rows, so untick any server the certificate should stay
        // on.
        if (servers.Count == 0) return;

        // Removing the Auth certificate breaks OAuth and hybrid, and the cmdlet happily does it.
        if (g.IsAuthCertificate)
        {
            AppState.Inform("This is the Exchange Auth certificate. Removing it breaks OAuth and hybrid, so it's blocked here.");
            return;
        }

        // This finds the chosen servers where the certificate still has services assigned,
        // matching names ignoring case, so the confirmation can name them.
        var inUse = g.Installs.Where(i => servers.Contains(i.Server, StringComparer.OrdinalIgnoreCase) && i.HasServices)
                              .Select(i => $"{i.Server} ({i.Services})").ToList();
        var warning = inUse.Count > 0 ? $"\n\nIt's still assigned on {string.Join(", ", inUse)}. Assign the replacement first." : "";

        if (!AppState.Confirm($"Remove {g.CommonName} ({g.Thumbprint}) from {string.Join(", ", servers)}?{warning}\n\nThis can't be undone.", "Remove certificate"))
            return;

        await State.RunAsync("Removing", async () =>
        {
            foreach (var server in servers)
                await State.Certs.RemoveAsync(server, g.Thumbprint);
            // The certificate is gone from the chosen servers, so null clears the selection
            // instead of looking it up again.
            await RefreshAfterChange(null);
        });
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private void CopyThumbprint() => Clipboard.SetText(Selected!.Thumbprint);

    /// <summary>The inventory's groups are rebuilt on every refresh, so the selection learns
    /// nothing from being changed in place. Take the survivor back.</summary>
    private async Task RefreshAfterChange(string? thumbprint)
    {
        State.SetBusyText("Refreshing");
        await State.RefreshAsync();
        Items.Refresh();
        OnPropertyChanged(nameof(Summary));
        // Assigning Selected runs OnSelectedChanged, which rebuilds the server and service ticks
        // from the fresh group.
        Selected = thumbprint == null ? null : State.Inventory.FirstOrDefault(x => x.Thumbprint == thumbprint);
    }
}
