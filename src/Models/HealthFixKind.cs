namespace ExchangeCertManager.Models;

/// <summary>One fix the certificate-health screen can take for a flagged row.</summary>
public enum HealthFixKind
{
    /// <summary>Expired/broken auth certificate → replace it with a fresh one.</summary>
    RenewAuthCertificate,
    /// <summary>Stale previous auth certificate → remove it.</summary>
    ClearPreviousAuthCertificate,
    /// <summary>Missing auth certificate → deploy one.</summary>
    DeployAuthCertificate,
    /// <summary>Connector bound to an outdated certificate → update its certificate.</summary>
    UpdateConnectorCertificate,
}
