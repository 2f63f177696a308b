using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Services;

namespace ExchangeCertManager.ViewModels;

/// <summary>
/// Who is emailed before a certificate expires, and how. The settings go to alerts.json, where the nightly
/// task (--renew-acme) reads them and sends whatever is due.
/// </summary>
public sealed partial class AlertsViewModel : PageViewModel
{
    /// <summary>The settings as last loaded or saved; the page edits copies of its fields.</summary>
    private AlertSettings _settings = new();

    [ObservableProperty] private bool _enabled;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UseSmtp), nameof(UseSmtp2Go))]
    private AlertDelivery _delivery;
    [ObservableProperty] private string _smtpServer = "";
    [ObservableProperty] private int _smtpPort = 25;
    [ObservableProperty] private bool _smtpStartTls = true;
    [ObservableProperty] private bool _smtpUseWindowsAccount;
    [ObservableProperty] private string _from = "";
    /// <summary>One address a line.</summary>
    [ObservableProperty] private string _recipientsText = "";
    /// <summary>Whole days before expiry, such as "60, 30, 14, 7, 3, 1".</summary>
    [ObservableProperty] private string _reminderDaysText = "";
    [ObservableProperty] private bool _alertRenewalFailures = true;
    [ObservableProperty] private string _smtp2GoStatus = "";

    /// <summary>The SMTP2Go API key as typed — write-only. The saved key is only loaded to send.</summary>
    public string Smtp2GoKeyInput { private get; set; } = "";

    public event EventHandler? Smtp2GoKeySaved;

    /// <summary>The certificates the alerts watch, and when each is next reminded about.</summary>
    public ObservableCollection<CertificateAlertRow> Certificates { get; } = new();

    public AlertsViewModel(MainViewModel main) : base(main)
    {
        Show(AlertSettings.Load());
        RefreshSmtp2GoStatus();
    }

    public override string Title => "Expiry alerts";
    public override string Subtitle =>
        "Email before a certificate in use expires, and when a Let's Encrypt renewal fails. The emails go out from the " +
        "nightly task (--renew-acme), so register it on the Let's Encrypt page.";

    // Radio buttons are one-way here: set the real value, the properties follow.
    public bool UseSmtp { get => Delivery == AlertDelivery.ExchangeSmtp; set { if (value) Delivery = AlertDelivery.ExchangeSmtp; } }
    public bool UseSmtp2Go { get => Delivery == AlertDelivery.Smtp2Go; set { if (value) Delivery = AlertDelivery.Smtp2Go; } }

    public override void OnShown() => RebuildCertificates();

    private void RebuildCertificates()
    {
        Certificates.Clear();
        foreach (var row in AlertService.Describe(State.Inventory, _settings)) Certificates.Add(row);
    }

    private void Show(AlertSettings s)
    {
        _settings = s;
        Enabled = s.Enabled;
        Delivery = s.Delivery;
        SmtpServer = s.SmtpServer;
        SmtpPort = s.SmtpPort;
        SmtpStartTls = s.SmtpStartTls;
        SmtpUseWindowsAccount = s.SmtpUseWindowsAccount;
        From = s.From;
        RecipientsText = string.Join(Environment.NewLine, s.Recipients);
        ReminderDaysText = string.Join(", ", s.ReminderDays);
        AlertRenewalFailures = s.AlertRenewalFailures;
    }

    /// <summary>The page's fields as settings, or null (having said why) when a reminder day isn't a whole number.</summary>
    private AlertSettings? Read()
    {
        var days = new List<int>();
        foreach (var part in ReminderDaysText.Split([',', ';', ' ', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!int.TryParse(part, out var day))
            {
                AppState.Inform($"'{part}' isn't a whole number of days. List the reminder days like 60, 30, 14, 7, 3, 1.");
                return null;
            }
            days.Add(day);
        }

        return new AlertSettings
        {
            Enabled = Enabled,
            Delivery = Delivery,
            SmtpServer = SmtpServer.Trim(),
            SmtpPort = SmtpPort,
            SmtpStartTls = SmtpStartTls,
            SmtpUseWindowsAccount = SmtpUseWindowsAccount,
            From = From.Trim(),
            Recipients = RecipientsText.Split(['\r', '\n', ',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList(),
            // Largest first, as the settings keep them.
            ReminderDays = days.Distinct().OrderByDescending(d => d).ToList(),
            ConnectServer = _settings.ConnectServer,
            AlertRenewalFailures = AlertRenewalFailures,
        };
    }

    [RelayCommand]
    private void Save()
    {
        if (!State.RequireLive()) return;
        var settings = Read();
        if (settings is null) return;
        // The nightly run checks the certificates through the server this page is connected to.
        if (State.Session is { } session) settings.ConnectServer = session.ConnectedServer;

        try { settings.Save(); }
        catch (Exception ex)
        {
            Log.Error("Couldn't save the alert settings: " + ex.Message);
            AppState.Inform("Couldn't save the alert settings: " + ex.Message);
            return;
        }
        Show(settings);
        RebuildCertificates();
        Log.Success(settings.Enabled
            ? $"Expiry alerts saved: {string.Join(", ", settings.Recipients)} via {settings.Delivery}, checked through {settings.ConnectServer}"
            : "Expiry alerts saved, switched off");
    }

    [RelayCommand]
    private async Task SendTestAsync()
    {
        var settings = Read();
        if (settings is null) return;
        if (await State.RunAsync("Sending a test email", () => AlertService.SendAsync(settings, AlertService.TestMessage(settings))))
            AppState.Inform("The test email was sent to " + string.Join(", ", settings.Recipients) + ".");
    }

    private void RefreshSmtp2GoStatus()
        => Smtp2GoStatus = AlertService.HasSmtp2GoKey
            ? "An SMTP2Go API key is saved on this machine (encrypted; Administrators and SYSTEM only)."
            : "No SMTP2Go API key saved yet.";

    [RelayCommand]
    private void SaveSmtp2GoKey()
    {
        // Demo mode never writes the key.
        if (State.IsDemo) { AppState.Inform("Nothing is saved in demo mode."); return; }
        var key = Smtp2GoKeyInput.Trim();
        if (key.Length == 0) { AppState.Inform("Paste the SMTP2Go API key first."); return; }
        try { AlertService.SaveSmtp2GoKey(key); }
        catch (Exception ex) { AppState.Inform("The key wasn't saved: " + ex.Message); return; }
        Smtp2GoKeyInput = "";
        Smtp2GoKeySaved?.Invoke(this, EventArgs.Empty);
        RefreshSmtp2GoStatus();
    }

    [RelayCommand]
    private void RemoveSmtp2GoKey()
    {
        if (!AlertService.HasSmtp2GoKey) return;
        if (!AppState.Confirm("Remove the saved SMTP2Go API key? Alerts sent through SMTP2Go will fail until you add one again.")) return;
        AlertService.DeleteSmtp2GoKey();
        RefreshSmtp2GoStatus();
    }

    /// <summary>Made-up settings and the demo inventory's rows, for the screenshot run. No file is read or written.</summary>
    public void LoadDemo()
    {
        Show(new AlertSettings
        {
            Enabled = true,
            SmtpServer = "ex01.ad.contoso.com",
            From = "certificates@contoso.com",
            Recipients = ["it-alerts@contoso.com", "jdoe@contoso.com"],
            ConnectServer = "ex01.ad.contoso.com",
        });
        Smtp2GoStatus = "No SMTP2Go API key saved yet.";
        RebuildCertificates();
    }
}
