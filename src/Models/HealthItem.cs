/*
 * One health finding with severity, area, server and text, plus an optional fix.
 */
namespace ExchangeCertManager.Models;

public sealed record HealthItem(HealthSeverity Severity, string Area, string Server, string Title, string Detail)
{
    public string SeverityText => Severity.ToString();
    public HealthFix? Fix { get; init; }
    public bool HasFix => Fix is not null;
}
