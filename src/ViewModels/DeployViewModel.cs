/*
 * Lists certificates from the shared inventory, lets the user pick one along with target servers
 * and services, and deploys it. Selecting a certificate rebuilds the target list with every server
 * ticked and resets the service selection from its installs. Running takes the first install whose
 * private key is exportable as the source. It shows a confirmation summary, then hands off to
 * State.Certs.DeployAsync, refreshes the inventory and reloads the list through OnShown.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;

namespace ExchangeCertManager.ViewModels;

/// <summary>
/// Push the certificate that's acting as an Exchange certificate to every other server.
/// </summary>
public sealed partial class DeployViewModel : PageViewModel
{
    public ObservableCollection<CertificateGroup> Certificates { get; } = new();
    public ObservableCollection<SelectableServer> Targets { get; } = new();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SourceText))]
    [NotifyCanExecuteChangedFor(nameof(RunCommand))]
    private CertificateGroup? _selected;

    public ServiceSelection Services { get; } = new();

    public DeployViewModel(MainViewModel main) : base(main) { }

    public override string Title => "Deploy to servers";
    public override string Subtitle =>
        "Exports the certificate once, imports it on every server that doesn't have it and assigns the same services everywhere.";

    public string SourceText => Selected is { } g
        ? (g.Installs.FirstOrDefault(i => i.PrivateKeyExportable) is { } src
            ? $"Source: {src.Server} (currently on {g.ServersText})"
            : "None of the servers holding this certificate can export its private key.")
        : "";

    public override void OnShown()
    {
        // The thumbprint is remembered before clearing so the same certificate stays selected
        // after a reload; otherwise selection falls back to the first entry, or null when the list
        // is empty.
        var keep = Selected?.Thumbprint;
        Certificates.Clear();
        // Pending requests are excluded, and self-signed certificates are kept only when they are
        // the auth certificate.
        foreach (var g in State.Inventory.Where(g => !g.IsPending && (!g.IsSelfSigned || g.IsAuthCertificate)))
        {
            Certificates.Add(g);
        }
        Selected = Certificates.FirstOrDefault(c => c.Thumbprint == keep) ?? Certificates.FirstOrDefault();
    }

    public void Prefill(CertificateGroup g)
    {
        // The list is rebuilt first so the passed group is matched by thumbprint against the
        // current inventory; if it is absent, Selected becomes null and Run is disabled.
        OnShown();
        Selected = Certificates.FirstOrDefault(c => c.Thumbprint == g.Thumbprint);
    }

    partial void OnSelectedChanged(CertificateGroup? value)
    {
        Targets.Clear();
        if (value is null) return;
        foreach (var s in State.Servers)
        {
            Targets.Add(new SelectableServer(s, true));
        }
        // No services are preselected for the auth certificate; otherwise the trimmed names from
        // every install's comma-separated service list are passed on.
        if (value.IsAuthCertificate)
        {
            Services.Set(Array.Empty<string>());
        }
        else
        {
            Services.Set(value.Installs.SelectMany(i => i.Services.Split(',', StringSplitOptions.TrimEntries)));
        }
    }

    /// <summary>
    /// The same first exportable install is picked as the source in RunAsync.
    /// </summary>
    private bool CanRun() => Selected?.Installs.Any(i => i.PrivateKeyExportable) == true;

    [RelayCommand(CanExecute = nameof(CanRun))]
    private async Task RunAsync()
    {
        var g = Selected!;
        var source = g.Installs.First(i => i.PrivateKeyExportable).Server;
        var targets = Targets.Where(t => t.IsSelected).Select(t => t.Name).ToList();
        var services = Services.Selected();

        if (targets.Count == 0)
        {
            AppState.Inform("Pick at least one server.");
            return;
        }
        // Targets are matched case-insensitively against existing installs; only these appear as
        // imports in the confirmation, though all selected targets go to DeployAsync.
        var needed = targets.Where(t => !g.Installs.Any(i => i.Server.Equals(t, StringComparison.OrdinalIgnoreCase))).ToList();
        if (!AppState.Confirm(
            $"Certificate: {g.CommonName} ({g.Thumbprint})\n" +
            $"Export from: {source}\n" +
            $"Import on: {(needed.Count == 0 ? "none (already present everywhere)" : string.Join(", ", needed))}\n" +
            $"Assign: {(services.Count == 0 ? "no services" : string.Join(", ", services))} on {string.Join(", ", targets)}\n\n" +
            "Go ahead?",
            "Deploy certificate"))
        {
            return;
        }

        // Logging and reloading happen only when State.RunAsync returns true.
        if (await State.RunAsync("Deploying", async () =>
        {
            // Progress reports from the deployment replace the busy text.
            var progress = new Progress<string>(State.SetBusyText);
            await State.Certs.DeployAsync(source, g.Thumbprint, targets, services, progress);
            State.SetBusyText("Refreshing");
            await State.RefreshAsync();
        }))
        {
            Log.Success($"Deployed {g.CommonName} to {string.Join(", ", targets)}");
            OnShown();
        }
    }
}
