using System.Collections.ObjectModel;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;
using Microsoft.Win32;

namespace ExchangeCertManager.ViewModels;

/// <summary>
/// Step one of a CA certificate: create the request on a server, which keeps the private key, and hand the
/// CSR to the CA. Its response is completed on the Complete page.
/// </summary>
public sealed partial class RequestViewModel : PageViewModel
{
    [ObservableProperty] private ExchangeServerInfo? _server;
    [ObservableProperty] private string _commonName = "";
    /// <summary>The other names, one a line.</summary>
    [ObservableProperty] private string _domainsText = "";
    [ObservableProperty] private string _friendlyName = "";
    [ObservableProperty] private string _organisation;
    [ObservableProperty] private string _organisationalUnit = "";
    [ObservableProperty] private string _city;
    [ObservableProperty] private string _county;
    [ObservableProperty] private string _country;
    [ObservableProperty] private int _keySize = 2048;
    [ObservableProperty] private bool _wildcard;

    /// <summary>The request as PEM, once Exchange has made it.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasCsr)),
        NotifyCanExecuteChangedFor(nameof(CopyCsrCommand), nameof(SaveCsrCommand))]
    private string _csr = "";

    public RequestViewModel(MainViewModel main) : base(main)
    {
        // The subject details are the same on every request, so they're remembered between runs.
        _organisation = State.Settings.Organisation;
        _city = State.Settings.City;
        _county = State.Settings.County;
        _country = State.Settings.Country;
    }

    public override string Title => "Request a certificate";
    public override string Subtitle =>
        "Creates a certificate request (CSR) on an Exchange server for your CA. The private key stays on that server; " +
        "bring the CA's response back to the Complete page.";

    public ObservableCollection<ExchangeServerInfo> Servers => State.Servers;
    public IReadOnlyList<int> KeySizes { get; } = [2048, 4096];
    public bool HasCsr => Csr.Length > 0;

    public override void OnShown() => Server ??= State.Servers.FirstOrDefault();

    /// <summary>Renew this certificate: the same names, on a server it's on, under a new friendly name.</summary>
    public void PrefillFrom(CertificateGroup g)
    {
        var commonName = g.CommonName.Length > 0 ? g.CommonName : g.Domains.FirstOrDefault() ?? "";
        CommonName = commonName;
        DomainsText = string.Join(Environment.NewLine, g.Domains.Where(d => !d.Equals(commonName, StringComparison.OrdinalIgnoreCase)));
        // The first install on a server that's still known; otherwise the current choice stays.
        Server = g.Installs.Select(i => State.Servers.FirstOrDefault(s => s.Name.Equals(i.Server, StringComparison.OrdinalIgnoreCase)))
                           .FirstOrDefault(s => s is not null) ?? Server;
        Wildcard = g.Domains.Append(commonName).Any(d => d.StartsWith("*.", StringComparison.Ordinal));
        FriendlyName = NewFriendlyName(commonName);
        Csr = "";
    }

    private static string NewFriendlyName(string commonName) => $"Exchange {commonName} {DateTime.Now:yyyy-MM}";

    [RelayCommand]
    private Task SuggestAsync() => State.RunAsync("Reading the configured URLs", async () =>
    {
        // The chosen server, else the first known one. With no servers at all, nothing happens.
        var server = Server?.Name ?? State.Servers.FirstOrDefault()?.Name;
        if (server is null) return;

        var names = await SuggestNamesAsync(server);
        var commonName = PickCommonName(names);
        CommonName = commonName;
        DomainsText = string.Join(Environment.NewLine, names.Where(n => n != commonName));
    });

    [RelayCommand]
    private async Task GenerateAsync()
    {
        var commonName = CommonName.Trim().ToLowerInvariant();
        if (commonName.Length == 0) { AppState.Inform("Enter the name the certificate is for."); return; }
        // The common name goes first, and SplitNames keeps it there.
        var names = SplitNames(commonName + Environment.NewLine + DomainsText);
        if (ValidateNames(names, Wildcard) is string problem) { AppState.Inform(problem); return; }
        if (Server is null) { AppState.Inform("Pick the server to create the request on."); return; }
        if (InternalNameWarning(names) is string warning && !AppState.Confirm(warning + "\n\nCreate the request anyway?")) return;

        if (FriendlyName.Trim().Length == 0) FriendlyName = NewFriendlyName(commonName);
        var request = new CsrRequest(Server.Name, commonName, names.Skip(1).ToList(), FriendlyName.Trim(), KeySize,
            Organisation, OrganisationalUnit, City, County, Country);

        var done = await State.RunAsync($"Creating the request on {request.Server}", async () =>
        {
            Csr = await State.Certs!.NewRequestAsync(request);
        });
        if (!done) return;

        State.Settings.Organisation = Organisation.Trim();
        State.Settings.City = City.Trim();
        State.Settings.County = County.Trim();
        State.Settings.Country = Country.Trim();
        State.Settings.Save();
        AppState.Inform($"The request is ready. Copy or save it for your CA, then complete it with the CA's response on the " +
                        $"Complete page. It waits on {request.Server} as a pending request until then.");
    }

    [RelayCommand(CanExecute = nameof(HasCsr))]
    private void CopyCsr() => Clipboard.SetText(Csr);

    [RelayCommand(CanExecute = nameof(HasCsr))]
    private void SaveCsr()
    {
        var dialog = new SaveFileDialog { Title = "Save the certificate request", Filter = "Certificate request (*.req;*.csr)|*.req;*.csr|All files (*.*)|*.*",
            FileName = $"{CommonName.Trim().Replace("*", "wildcard")}-{DateTime.Now:yyyyMMdd}.req" };
        if (dialog.ShowDialog(Application.Current.MainWindow) != true) return;
        File.WriteAllText(dialog.FileName, Csr);
        Log.Success($"Saved the request to {dialog.FileName}");
    }
}
