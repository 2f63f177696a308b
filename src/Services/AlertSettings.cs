using System.Collections.Concurrent;
using System.Linq;
using System.Net.Mail;
using System.Text.Json;
using ExchangeCertManager.Models;

namespace ExchangeCertManager.Services;

/// <summary>Who gets warned, through what, and when.</summary>
/// <remarks>
/// Stored next to the other per-machine files, so a scheduled run - which may be a different login
/// from the one that configured it - reads the same settings.
/// </remarks>
public sealed class AlertSettings
{
    public bool Enabled { get; set; }
    public AlertDelivery Delivery { get; set; }

    public bool SmtpUseWindowsAccount { get; set; }
    public List<string> Recipients { get; set; } = new();
    public string SmtpServer { get; set; } = "";

    public int SmtpPort { get; set; } = 25;
    public bool SmtpStartTls { get; set; } = true;

    /// <summary>The From address; blank leaves it to the sender.</summary>
    public string From { get; set; } = "";

    // Days before expiry to warn at, largest first.
    public List<int> ReminderDays { get; set; } = new(DefaultReminderDays);

    public string ConnectServer { get; set; } = "";

    /// <summary>Also warn when a renewal fails.</summary>
    public bool AlertRenewalFailures { get; set; } = true;

    /// <summary>
    /// Copied into each new settings object, so editing one instance's ReminderDays leaves this
    /// array unchanged.
    /// </summary>
    public static readonly int[] DefaultReminderDays = [60, 30, 14, 7, 3, 1];

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private static string FilePath => Path.Combine(AppPaths.ProgramData, "alerts.json");

    /// <summary>Missing or unreadable settings read as switched off, rather than throwing.</summary>
    public static AlertSettings Load()
    {
        try
        {
            // A file holding the JSON literal null also falls back to defaults, with Enabled
            // false.
            return File.Exists(FilePath)
                ? JsonSerializer.Deserialize<AlertSettings>(File.ReadAllText(FilePath)) ?? new()
                : new();
        }
        catch (Exception ex) { Log.Error($"Couldn't read {FilePath}: {ex.Message}"); return new(); }
    }

    public void Save()
    {
        // Creates the folder first, since the first save can come before anything else has made
        // it.
        AppPaths.EnsureSecureDirectory(AppPaths.ProgramData);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
    }
}
