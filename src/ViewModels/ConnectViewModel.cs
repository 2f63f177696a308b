/*
 * Drives the connection page. The constructor detects whether this machine is an Exchange server,
 * pre-fills the server with that name or the last saved one, pre-fills the user name with the
 * current domain account, and starts Active Directory discovery without awaiting it. Discovery
 * fills Discovered and a status line, and uses two fixed entries in demo mode. Connect builds an
 * optional credential, opens a session, replaces and disposes the old one, saves the server, and
 * refreshes the shared state before navigating. Disconnect disposes the session and empties the
 * shared server and inventory lists.
 */
using System.Collections.ObjectModel;
using System.Management.Automation;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Services;

namespace ExchangeCertManager.ViewModels;

public sealed partial class ConnectViewModel : PageViewModel
{
    /// <summary>
    /// ConnectCommand is enabled only while Server is not blank.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ConnectCommand))]
    private string _server;

    [ObservableProperty] private string _userName = "";
    /// <summary>
    /// Write-only from outside and not observable, so typing a password never re-evaluates
    /// ConnectCommand.
    /// </summary>
    public string Password { private get; set; } = "";

    /// <summary>Servers found in Active Directory.</summary>
    public ObservableCollection<DiscoveredServer> Discovered { get; } = new();
    [ObservableProperty] private string _discoveryText = "Looking for Exchange servers in Active Directory…";

    /// <summary>
    /// When true, no credential is built and the session is opened as the current sign-in.
    /// </summary>
    [ObservableProperty] private bool _useCurrentUser = true;

    public ConnectViewModel(MainViewModel main) : base(main)
    {
        LocalServer = ExchangeSession.DetectLocalExchangeServer();
        // The backing fields are assigned directly because this runs in the constructor. A
        // detected local server takes priority over the saved last server.
        _server = LocalServer ?? State.Settings.LastServer;
        _userName = $"{Environment.UserDomainName}\\{Environment.UserName}";
        // Runs without being awaited; lookup failures are handled by DiscoverAsync's own catch.
        _ = DiscoverAsync();
    }

    [RelayCommand]
    private async Task DiscoverAsync()
    {
        if (State.IsDemo)
        {
            Discovered.Clear();
            Discovered.Add(new DiscoveredServer("EX01", "ex01.contoso.com", "Exchange SE (15.2.2562)", "London", true));
            Discovered.Add(new DiscoveredServer("EX02", "ex02.contoso.com", "Exchange SE (15.2.2562)", "London", true));
            DiscoveryText = "Found 2 Exchange servers in Active Directory. Pick one, or type another.";
            return;
        }

        // Reset on every run, since the command can be invoked again after an earlier result or
        // failure.
        DiscoveryText = "Looking for Exchange servers in Active Directory…";
        try
        {
            var found = await ExchangeDiscovery.FindAsync();
            Discovered.Clear();
            foreach (var s in found) Discovered.Add(s);

            if (found.Count == 0)
            {
                DiscoveryText = "No Exchange servers found in Active Directory. Type the server's FQDN.";
                return;
            }

            // Worked example: one server gives "Found 1 Exchange server", three give "Found 3
            // Exchange servers".
            var count = $"Found {found.Count} Exchange server{(found.Count == 1 ? "" : "s")} in Active Directory";
            // The note is added only when at least one discovered server reports being in this
            // site.
            var siteNote = found.Any(s => s.InThisSite) ? " (this site's listed first)" : "";
            DiscoveryText = $"{count}{siteNote}. Pick one, or type another.";
            Log.Info("Exchange servers in AD: " + string.Join(", ", found.Select(s => s.Fqdn)));

            // Pre-fill the first discovered FQDN only when the box is still empty; never overwrite what is there.
            if (string.IsNullOrWhiteSpace(Server))
                Server = found[0].Fqdn;
        }
        catch (Exception ex)
        {
            // Any exception from the lookup lands here, so the user is always left with a message
            // telling them to type the FQDN.
            DiscoveryText = "Couldn't look Exchange servers up in Active Directory (is this machine domain-joined?). " +
                            "Type the server's FQDN.";
            Log.Warn($"Exchange server lookup in AD failed: {ex.Message}");
        }
    }

    public override string Title => "Connect to Exchange";
    public override string Subtitle =>
        "Connects to the Exchange PowerShell endpoint over Kerberos. Run it on an Exchange server or a domain-joined admin machine.";

    /// <summary>Non-null when this machine is an Exchange server.</summary>
    public string? LocalServer { get; }

    public bool IsOnExchangeServer => LocalServer is not null;

    public string LocalServerText => LocalServer is not null
        ? $"This machine is an Exchange server ({LocalServer})."
        : "This machine isn't an Exchange server, so you'll connect remotely.";

    private bool CanConnect() => !string.IsNullOrWhiteSpace(Server);

    [RelayCommand(CanExecute = nameof(CanConnect))]
    private async Task ConnectAsync()
    {
        var done = await State.RunAsync($"Connecting to {Server}", async () =>
        {
            PSCredential? credential = null;
            if (!UseCurrentUser)
            {
                // Both a non-blank user name and a non-empty password are required once
                // UseCurrentUser is off.
                if (string.IsNullOrWhiteSpace(UserName) || Password.Length == 0)
                    throw new InvalidOperationException("Enter a user name and password, or use your current sign-in.");
                credential = new PSCredential(UserName.Trim(), CertificateService.ToSecure(Password));
            }

            var session = await ExchangeSession.ConnectAsync(Server, credential);
            // The old session is disposed only after the new one connects, so a failed connect
            // leaves the existing session in place.
            State.Session?.Dispose();
            State.Session = session;
            // The saved value is trimmed, so surrounding spaces are not kept in settings.
            State.Settings.LastServer = Server.Trim();
            State.Settings.Save();

            State.SetBusyText("Reading servers and certificates");
            await State.RefreshAsync();
        });

        // Navigation happens only when the run reports success.
        if (done) Main.Navigate("inventory");
    }

    [RelayCommand]
    private void Disconnect()
    {
        // Clearing Servers and Inventory empties the shared lists that other pages read, such as
        // the pending list built in CompleteViewModel.OnShown.
        State.Session?.Dispose();
        State.Session = null;
        State.Servers.Clear();
        State.Inventory.Clear();
        Log.Info("Disconnected");
    }
}
