/*
 * Lets the user pick a PKCS#12 file, inspect it locally and install it on selected Exchange
 * servers with chosen services. Changing the path clears the validation state. Check reads the
 * bytes with the password, takes the first certificate holding a private key as the leaf, builds a
 * summary and marks the file valid only if it hasn't expired. ImportAsync then asks for
 * confirmation and goes through the selected servers one at a time. On each it reuses a matching
 * installed thumbprint or uploads the bytes, enables services, and finally refreshes the shared
 * state. Import stays disabled until Check has stored the bytes and set IsValid.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;

namespace ExchangeCertManager.ViewModels;

/// <summary>
/// Bring in a .pfx that wasn't exported from Exchange — a wildcard you got somewhere
/// else, a cert pushed up from another environment, moving a cert between servers by
/// eye.
///
/// If a server already has the thumbprint we only bind there, so pressing the
/// button again is as harmless as it is on the other two pages.
/// </summary>
public sealed partial class ImportViewModel : PageViewModel
{
    /// <summary>
    /// Mirrors State.Servers as checkable entries, filled by OnShown.
    /// </summary>
    public ObservableCollection<SelectableServer> Targets { get; } = new();
    public ServiceSelection Services { get; } = new();

    /// <summary>
    /// Changing the path re-evaluates both commands, because OnFilePathChanged clears the validity
    /// and bytes that Import depends on.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CheckCommand), nameof(ImportCommand))]
    private string _filePath = "";
    [ObservableProperty] private string _friendlyName = "";
    [ObservableProperty] private string _details = "";
    [ObservableProperty] private string _detailsState = "Info";
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ImportCommand))] private bool _isValid;

    /// <summary>Read once, checked, then pushed to every selected server. Never shown,
    /// never written anywhere.</summary>
    public string Password { private get; set; } = "";

    /// <summary>
    /// Raw file contents kept by Check so Import sends exactly what was inspected; null until a
    /// read succeeds and after any path change.
    /// </summary>
    private byte[]? _bytes;

    /// <summary>The name Check filled in, so another file doesn't keep it.</summary>
    private string? _filledName;

    public ImportViewModel(MainViewModel main) : base(main) { }

    public override string Title => "Import PFX";
    public override string Subtitle =>
        "Install a certificate you already have as a .pfx (exported from another " +
        "server, or a wildcard you use elsewhere) on one or more servers, and assign " +
        "services.";

    /// <summary>
    /// Rebuilds only when the count differs, so a same-sized server list keeps the user's earlier
    /// ticks; every rebuilt entry starts selected.
    /// </summary>
    public override void OnShown()
    {
        if (Targets.Count != State.Servers.Count)
        {
            Targets.Clear();
            foreach (var s in State.Servers) Targets.Add(new(s, true));
        }
    }

    /// <summary>
    /// The friendly name is cleared only if it is still the one Check filled in, so a name the user
    /// typed survives a file change.
    /// </summary>
    partial void OnFilePathChanged(string value)
    {
        IsValid = false;
        _bytes = null;
        Details = "";
        if (FriendlyName == _filledName) FriendlyName = "";
    }

    [RelayCommand]
    private void Browse()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title  = "Select a PFX file",
            Filter = "PFX / PKCS#12 (*.pfx;*.p12)|*.pfx;*.p12|All files (*.*)|*.*",
        };
        if (dlg.ShowDialog(System.Windows.Application.Current.MainWindow) == true)
            FilePath = dlg.FileName;
    }

    /// <summary>
    /// Reads the file and shows what's in it — without installing anything — and
    /// warns about the things that will cost a retry: no private key (Exchange can't
    /// bind a cert it can't use), already installed, close to expiry.
    /// </summary>
    private bool HasFile() => File.Exists(FilePath);

    [RelayCommand(CanExecute = nameof(HasFile))]
    private void Check()
    {
        IsValid = false;
        try
        {
            _bytes = File.ReadAllBytes(FilePath);
            var imported = new X509Certificate2Collection();
            // EphemeralKeySet keeps the private key in memory only, so inspecting the file adds
            // nothing to a key store.
            imported.Import(_bytes, Password,
                X509KeyStorageFlags.EphemeralKeySet);

            // Any other entries in the file are treated as chain certificates, which is why the
            // summary reports Count - 1.
            var leaf = imported.FirstOrDefault(c => c.HasPrivateKey)
                       ?? throw new InvalidOperationException(
                           "This file has no private key, so Exchange can't use it. " +
                           "Export it again with the private key.");

            var sans  = leaf.Extensions.OfType<X509SubjectAlternativeNameExtension>()
                            .SelectMany(e => e.EnumerateDnsNames()).ToList();
            // Floored whole days: 10.5 days ahead gives 10, while 0.4 days past gives -1, shown as
            // "expired 1 days ago".
            var days  = (int)Math.Floor((leaf.NotAfter - DateTime.Now).TotalDays);
            // Case-insensitive match against the inventory, which only warns here; the per-server
            // reuse happens in ImportOrReuse.
            var clash = State.Inventory.FirstOrDefault(g =>
                g.Thumbprint.Equals(leaf.Thumbprint, StringComparison.OrdinalIgnoreCase));

            Details =
                $"Subject: {leaf.Subject}\n" +
                $"Names: {(sans.Count == 0 ? "(none)" : string.Join(", ", sans))}\n" +
                $"Issuer: {leaf.Issuer}\n" +
                $"Valid until: {leaf.NotAfter:dd MMM yyyy} " +
                $"({(days < 0 ? $"expired {-days} days ago" : $"{days} days left")})\n" +
                $"Thumbprint: {leaf.Thumbprint}\n" +
                $"Chain certificates in file: {imported.Count - 1}" +
                (clash == null ? "" : $"\nAlready installed on: {clash.ServersText}");

            // Under 0 days is Error, 0 to 29 is Warning and 30 or more is Ok.
            DetailsState = days < 0 ? "Error" : days < 30 ? "Warning" : "Ok";
            // Fills the name only when empty, preferring the certificate's own friendly name,
            // otherwise e.g. "Imported mail.example.com 2024-05".
            if (FriendlyName.Length == 0)
                FriendlyName = _filledName = leaf.FriendlyName is { Length: > 0 } f
                    ? f
                    : $"Imported {leaf.GetNameInfo(X509NameType.DnsName, false)} {DateTime.Now:yyyy-MM}";

            // An expired file still shows its details but never enables Import.
            IsValid = days >= 0;
            if (days < 0)
                Details += "\n\nThis certificate has expired, so it won't be imported.";
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            DetailsState = "Error";
            Details = "Couldn't open the file. The password is probably wrong, or it isn't a PFX.";
        }
        catch (Exception ex)
        {
            // Covers the missing-private-key message thrown above and file read errors, shown
            // verbatim.
            DetailsState = "Error"; Details = ex.Message;
        }
    }

    private bool CanImport() => IsValid && _bytes != null;

    [RelayCommand(CanExecute = nameof(CanImport))]
    private async Task ImportAsync()
    {
        var servers  = Targets.Where(t => t.IsSelected).Select(t => t.Name).ToList();
        var services = Services.Selected();

        if (servers.Count == 0)
        {
            AppState.Inform("Pick at least one server.");
            return;
        }
        // The warning is added only when SMTP is among the selected services.
        var smtpNote = services.Contains("SMTP")
            ? "\n\nAssigning SMTP replaces the default SMTP certificate." : "";
        if (!AppState.Confirm(
            $"Import on {string.Join(", ", servers)} and assign " +
            $"{(services.Count == 0 ? "no services" : string.Join(", ", services))}?{smtpNote}",
            "Please confirm"))
            return;

        // Checked non-null by CanImport; the bytes and the secure password are captured once for
        // every server.
        var bytes    = _bytes!;
        var password = CertificateService.ToSecure(Password);

        var ok = await State.RunAsync("Importing", async () =>
        {
            foreach (var server in servers)
            {
                State.SetBusyText($"Importing on {server}");
                // Fetched per server so ImportOrReuse can skip servers that already hold this
                // thumbprint.
                var existing = await State.Certs.GetCertificatesAsync(server);
                var thumb    = await ImportOrReuse(server, bytes, password, existing);

                // Runs even when the import was skipped, so pressing the button again still
                // rebinds the services.
                if (services.Count > 0)
                {
                    State.SetBusyText($"Assigning on {server}");
                    await State.Certs.EnableAsync(server, thumb, services);
                }
            }
            State.SetBusyText("Refreshing");
            // A single refresh after all servers, so the inventory shows the new thumbprint.
            await State.RefreshAsync();
        });

        if (ok)
        {
            AppState.Inform("Imported. Run the Health check to confirm the names cover your URLs.");
            Main.Navigate("inventory");
        }
    }

    private async Task<string> ImportOrReuse(
        string server, byte[] bytes, System.Security.SecureString password,
        List<ServerCertificate> existing)
    {
        // Only open the file to learn its thumbprint; the server does the real import.
        var probe = new X509Certificate2Collection();
        // Uses the same first-with-private-key rule as Check, so the thumbprint matches the leaf
        // that was inspected.
        probe.Import(bytes, Password, X509KeyStorageFlags.EphemeralKeySet);
        var thumb = probe.First(c => c.HasPrivateKey).Thumbprint;

        if (existing.Any(c => c.Thumbprint.Equals(thumb, StringComparison.OrdinalIgnoreCase)))
        {
            Log.Info($"{server} already has {thumb}; skipping import");
            return thumb;
        }
        // Returns the thumbprint from the server-side import, which the caller uses for
        // EnableAsync.
        return await State.Certs.ImportPfxAsync(server, bytes, password, FriendlyName.Trim());
    }
}
