/*
 * Lets the user finish a pending certificate request with the CA's response file, then optionally
 * assign services and copy the result to other servers. OnShown rebuilds the pending list from the
 * shared inventory. Changing Selected rebuilds OtherServers through OnSelectedChanged.
 * CompleteCommand is enabled only while a request is selected and FilePath names an existing file.
 * A completion reads the file, completes the request on the pending server, then assigns and
 * deploys using the returned thumbprint, refreshes state, and returns to the inventory page on
 * success.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;
using Microsoft.Win32;

namespace ExchangeCertManager.ViewModels;

/// <summary>
/// Step three: import the CA's reply on the server holding the pending request, then assign and (optionally)
/// deploy in the same pass.
/// </summary>
public sealed partial class CompleteViewModel : PageViewModel
{
    /// <summary>Pending ("expects response") certificates found in the inventory.</summary>
    public ObservableCollection<ServerCertificate> Pending { get; } = new();
    /// <summary>
    /// Rebuilt by OnSelectedChanged whenever Selected changes, so it lists only servers other than
    /// the selected request's server.
    /// </summary>
    public ObservableCollection<SelectableServer> OtherServers { get; } = new();
    public ServiceSelection Services { get; } = new();

    /// <summary>
    /// NotifyCanExecuteChangedFor makes CompleteCommand re-run CanComplete whenever Selected or
    /// FilePath changes.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CompleteCommand))]
    private ServerCertificate? _selected;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CompleteCommand))]
    private string _filePath = "";

    [ObservableProperty] private bool _assignAfter = true;
    [ObservableProperty] private bool _deployAfter = true;

    public CompleteViewModel(MainViewModel main) : base(main) { }

    public override string Title => "Complete a request";
    public override string Subtitle =>
        "Import the CA's response on the server that holds the pending request, then assign services and copy it to your other servers in one go.";

    public bool HasPending => Pending.Count > 0;

    public override void OnShown()
    {
        // The previous selection is remembered so that re-showing the page keeps the same request
        // when its thumbprint is still pending; otherwise the first pending item is chosen, or
        // null when there are none.
        var keep = Selected;
        Pending.Clear();
        foreach (var c in State.Inventory.SelectMany(g => g.Installs).Where(i => i.IsPending).OrderBy(i => i.Server))
            Pending.Add(c);
        // Assigning Selected fires OnSelectedChanged, which repopulates OtherServers for the new
        // choice.
        Selected = Pending.FirstOrDefault(p => p.Thumbprint == keep?.Thumbprint) ?? Pending.FirstOrDefault();
        // HasPending is computed from Pending.Count and has no backing field, so its change must
        // be raised by hand after the rebuild.
        OnPropertyChanged(nameof(HasPending));
    }

    [RelayCommand]
    private void Browse()
    {
        var dialog = new OpenFileDialog
        {
            Title = "Select the certificate from your CA",
            Filter = "Certificate files (*.cer;*.crt;*.p7b;*.pem)|*.cer;*.crt;*.p7b;*.pem|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(Application.Current.MainWindow) == true)
            FilePath = dialog.FileName;
    }

    private bool CanComplete() => Selected is not null && File.Exists(FilePath);

    [RelayCommand(CanExecute = nameof(CanComplete))]
    private async Task CompleteAsync()
    {
        var pending = Selected!;
        // Capture the selections now; the user could otherwise change them mid-operation.
        var services = AssignAfter ? Services.Selected() : new List<string>();
        // When DeployAfter is off, the empty list makes the deploy step below skip.
        var targets = DeployAfter
            ? OtherServers.Where(s => s.IsSelected).Select(s => s.Name).ToList()
            : new List<string>();

        var done = await State.RunAsync($"Completing on {pending.Server}", async () =>
        {
            var response = await File.ReadAllBytesAsync(FilePath);
            // The thumbprint returned here identifies the newly installed certificate and is what
            // the assign and deploy steps act on.
            var thumb = await State.Certs.CompleteRequestAsync(pending.Server, response);

            if (services.Count > 0)
            {
                State.SetBusyText($"Assigning {string.Join(", ", services)} on {pending.Server}");
                await State.Certs.EnableAsync(pending.Server, thumb, services);
            }
            if (targets.Count > 0)
            {
                // Progress captures the UI context at construction, so each deploy message reaches
                // SetBusyText on that context.
                var progress = new Progress<string>(State.SetBusyText);
                // Deployment receives the same captured services list, which is empty when
                // AssignAfter was off.
                await State.Certs.DeployAsync(pending.Server, thumb, targets, services, progress);
            }

            State.SetBusyText("Refreshing");
            await State.RefreshAsync();
            Log.Success($"Done. New certificate {thumb}");
        });

        if (done)
        {
            // Clearing the path disables CompleteCommand until another response file is chosen.
            FilePath = "";
            AppState.Inform("Certificate installed. Run the Health page to confirm every URL and connector is covered.");
            Main.Navigate("inventory");
        }
    }

    partial void OnSelectedChanged(ServerCertificate? value)
    {
        OtherServers.Clear();
        // With no selection the list stays empty, so no deploy targets are offered.
        if (value is null) return;
        // Offer every Exchange server except the one that already holds the completed certificate.
        foreach (var s in State.Servers.Where(s => !s.Name.Equals(value.Server, StringComparison.OrdinalIgnoreCase)))
            OtherServers.Add(new SelectableServer(s, selected: true));
    }
}
