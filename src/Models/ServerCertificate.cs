using ExchangeCertManager.Helpers;

namespace ExchangeCertManager.Models;

/// <summary>A certificate as a particular Exchange server sees it. The same physical
/// certificate bound to several servers shows up once per server, so this carries the
/// server name rather than the other way round.</summary>
public sealed class ServerCertificate
{
    public required string Server { get; init; }
    public required string Thumbprint { get; init; }
    public string Subject { get; init; } = "";
    public string Issuer { get; init; } = "";
    public string FriendlyName { get; init; } = "";
    public DateTime? NotBefore { get; init; }
    public DateTime? NotAfter { get; init; }
    /// <summary>
    /// This defaults to an empty list rather than null, so callers can go through Domains without a
    /// null check.
    /// </summary>
    public List<string> Domains { get; init; } = [];
    public string Services { get; init; } = "";
    public string Status { get; init; } = "";
    public bool IsSelfSigned { get; init; }
    public bool HasPrivateKey { get; init; }
    public bool PrivateKeyExportable { get; init; }

    /// <summary>
    /// The status is compared ignoring case, so any casing of "PendingRequest" counts.
    /// </summary>
    public bool IsPending => Status.Equals("PendingRequest", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A blank value and "None" both mean no services are bound. Any other text counts as bound.
    /// </summary>
    public bool HasServices => !string.IsNullOrWhiteSpace(Services) &&
        !Services.Equals("None", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The server is passed in rather than read from the object, because one thumbprint gives one
    /// entry per server it's on.
    /// </summary>
    public static ServerCertificate From(string server, System.Management.Automation.PSObject o) => new()
    {
        Server = server,
        Thumbprint = o.Str("Thumbprint"),
        Subject = o.Str("Subject"),
        Issuer = o.Str("Issuer"),
        FriendlyName = o.Str("FriendlyName"),
        NotBefore = o.Date("NotBefore"),
        NotAfter = o.Date("NotAfter"),
        Domains = o.List("CertificateDomains"),
        Services = o.Str("Services"),
        Status = o.Str("Status"),
        IsSelfSigned = o.Bool("IsSelfSigned"),
        HasPrivateKey = o.Bool("HasPrivateKey"),
        PrivateKeyExportable = o.Bool("PrivateKeyExportable"),
    };
}
