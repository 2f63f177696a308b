using System.Text.Json;

namespace ExchangeCertManager.Services;

/// <summary>What's already been warned about, and at which stage.</summary>
public sealed class AlertStateEntry
{
    public string Name { get; set; } = "";
    public DateTime LastSent { get; set; }
    /// <summary>
    /// Stays 0 until assigned, as LastSent stays DateTime.MinValue.
    /// </summary>
    public int Window { get; set; }
}
