/*
 * Holds one Exchange server read from a PowerShell object, with a selection flag that raises
 * change notifications through the toolkit's generated property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ExchangeCertManager.Helpers;

namespace ExchangeCertManager.Models;

public sealed partial class ExchangeServerInfo : ObservableObject
{
    /// <summary>
    /// Starts true, so each server built by From begins selected until it is cleared.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;

    public required string Name { get; init; }
    public required string Fqdn { get; init; }
    public string Version { get; init; } = "";
    public string Roles { get; init; } = "";

    /// <summary>
    /// Fqdn falls back to Name when Str gives null or empty for it, so a server "EX01" with no Fqdn
    /// gets Fqdn "EX01".
    /// </summary>
    public static ExchangeServerInfo From(System.Management.Automation.PSObject o) => new()
    {
        Name = o.Str("Name"),
        Fqdn = string.IsNullOrEmpty(o.Str("Fqdn")) ? o.Str("Name") : o.Str("Fqdn"),
        Version = o.Str("AdminDisplayVersion"),
        Roles = o.Str("ServerRole"),
    };

    public override string ToString() => Name;
}
