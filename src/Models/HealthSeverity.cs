namespace ExchangeCertManager.Models;

/// <summary>Severity class of a health row.</summary>
public enum HealthSeverity
{
    /// <summary>
    /// Declaration order sets the numeric values, from Ok 0 up to Error 3.
    /// </summary>
    Ok,
    Info,
    Warning,
    Error,
}
