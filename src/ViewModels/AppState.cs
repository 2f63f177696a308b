/*
 * Holds one shared state object for all pages: the Exchange connection, the services built on it,
 * the loaded servers and certificates, and the user's saved settings. Assigning Session rebuilds
 * every service from that session; RefreshAsync then uses the certificate service to fill Servers
 * and Inventory and raises InventoryChanged. RunAsync wraps page work so that only one job runs at
 * a time, blocks it in demo mode, and turns failures into a logged error and a dialog.
 * UserSettings is read from a JSON file once, when the shared instance is created, and written
 * back by Save.
 */
using System.Collections.ObjectModel;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;

namespace ExchangeCertManager.ViewModels;

/// <summary>Everything pages share: the connection, what's on the servers and the user's settings.</summary>
public sealed partial class AppState : ObservableObject
{
    /// <summary>
    /// Pages reach this one instance through AppState.Current, so everything declared here is
    /// shared app-wide.
    /// </summary>
    public static AppState Current { get; } = new();

    [ObservableProperty] private ExchangeSession? _session;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _busyText = "";

    public CertificateService? Certs { get; private set; }
    public HealthService? Health { get; private set; }
    public VirtualDirectoryService? Vdirs { get; private set; }
    public DomainService? Domains { get; private set; }
    public FixService? Fixes { get; private set; }

    /// <summary>True when browsing without being connected (demo data).</summary>
    public bool IsDemo => DemoConnection is not null && Session is null;

    /// <summary>Say no to making changes while in demo mode.</summary>
    public bool RequireLive()
    {
        // IsDemo is true only when demo text is set and there is no session, so this returns true
        // when a live session exists and also when nothing is connected.
        if (!IsDemo) { return true; }
        Inform("This is demo mode with made-up data, so nothing can be changed. Connect to Exchange to use it.");
        return false;
    }

    public bool IsConnected => Session is not null || DemoConnection is not null;
    /// <summary>
    /// A live session takes precedence over demo text, and demo text takes precedence over "Not
    /// connected".
    /// </summary>
    public string ConnectionText => Session is null
        ? DemoConnection ?? "Not connected"
        : $"{Session.ConnectedServer} · {Session.ConnectedAs}";
    public string? DemoConnection { get; private set; }

    public void EnterDemo(string connectionText)
    {
        // IsConnected and ConnectionText are computed, so bindings only update when their changes
        // are raised by hand.
        DemoConnection = connectionText;
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ConnectionText));
    }


    public ObservableCollection<ExchangeServerInfo> Servers { get; } = [];
    public ObservableCollection<CertificateGroup> Inventory { get; } = [];
    public event EventHandler? InventoryChanged;

    public UserSettings Settings { get; } = UserSettings.Load();

    partial void OnSessionChanged(ExchangeSession? value)
    {
        // With a null session, every service becomes null. Health and Fixes are given Certs, so
        // Certs is built first.
        Certs = value is null ? null : new CertificateService(value);
        Health = value is null || Certs is null ? null : new HealthService(value, Certs);
        Vdirs = value is null ? null : new VirtualDirectoryService(value);
        Domains = value is null ? null : new DomainService(value);
        Fixes = value is null || Certs is null ? null : new FixService(value, Certs);
        // Session changes are the other way the computed connection properties change, so they are
        // raised here too.
        OnPropertyChanged(nameof(IsConnected));
        OnPropertyChanged(nameof(ConnectionText));
    }

    /// <summary>Reload the servers and the certificates on them.</summary>
    public async Task RefreshAsync()
    {
        // Returns without doing anything when there is no session, for example in demo mode.
        if (Certs is null) { return; }
        var servers = await Certs.GetServersAsync();
        // The collections are cleared and refilled rather than replaced, so bindings to these
        // objects stay attached.
        Servers.Clear();
        foreach (var server in servers) { Servers.Add(server); }

        // The inventory is read for the server list just fetched. The second value of the tuple is
        // discarded.
        var (groups, _) = await Certs.GetInventoryAsync(servers);
        Inventory.Clear();
        foreach (var group in groups) { Inventory.Add(group); }
        Log.Info($"{groups.Count} certificates on {servers.Count} server(s)");
        InventoryChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Run busy work; errors are shown and logged rather than thrown.</summary>
    public async Task<bool> RunAsync(string busyText, Func<Task> work)
    {
        // Returns false without running the work if another job is running, or in demo mode, where
        // RequireLive also shows a message.
        if (IsBusy || !RequireLive()) { return false; }
        IsBusy = true;
        BusyText = busyText;
        try
        {
            await work();
            return true;
        }
        catch (OperationCanceledException)
        {
            // A cancellation is logged as a warning and shows no dialog.
            Log.Warn("Cancelled");
            return false;
        }
        catch (Exception ex)
        {
            Log.Error(ex.Message);
            // The dialog is owned by the main window, so it needs Application.Current.MainWindow
            // to be set.
            System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow!, ex.Message,
                "Exchange Certificate Manager", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
        finally { IsBusy = false; BusyText = ""; }
    }

    public void SetBusyText(string text) => BusyText = text;

    public static bool Confirm(string message, string title = "Please confirm")
        => System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow!, message, title,
              System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
           == System.Windows.MessageBoxResult.Yes;

    public static void Inform(string message)
        => System.Windows.MessageBox.Show(System.Windows.Application.Current.MainWindow!, message, "Exchange Certificate Manager",
            System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
}

public sealed class UserSettings
{
    public static UserSettings Load()
    {
        try
        {
            // A missing file, unreadable file, bad JSON or a literal null all give default
            // settings.
            if (File.Exists(AppPaths.UserSettings))
            {
                return JsonSerializer.Deserialize<UserSettings>(File.ReadAllText(AppPaths.UserSettings)) ?? new();
            }
        }
        catch { }
        return new();
    }

    public void Save()
    {
        try
        {
            // Creates the settings folder before writing. Any failure is logged, not thrown.
            Directory.CreateDirectory(Path.GetDirectoryName(AppPaths.UserSettings)!);
            File.WriteAllText(AppPaths.UserSettings, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Log.Warn("Couldn't save settings: " + ex.Message); }
    }

    public string LastServer { get; set; } = "";
    public string AcmeEmail { get; set; } = "";
    public string Organisation { get; set; } = "";
    public string City { get; set; } = "";
    public string County { get; set; } = "";
    public string Country { get; set; } = "GB";
    public bool CheckForUpdatesAtStartup { get; set; } = true;
}
