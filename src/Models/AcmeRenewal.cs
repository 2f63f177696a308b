/*
 * Holds one ACME certificate order: its domains, contact email, challenge method, target servers,
 * webroots and services to bind. It also records the last certificate issued for the order, the
 * outcome of its latest automated run, and joined text for display.
 */
namespace ExchangeCertManager.Models;

public sealed class AcmeRenewal
{
    /// <summary>
    /// The default id is the first 8 of the 32 hex digits of a new GUID in "N" format.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..8];
    public List<string> Domains { get; set; } = new();
    public string Email { get; set; } = "";
    public bool Staging { get; set; }
    public AcmeChallengeType Challenge { get; set; }
    public string ConnectServer { get; set; } = "";
    public List<string> Servers { get; set; } = new();
    public Dictionary<string, string> Webroots { get; set; } = new();
    public List<string> Services { get; set; } = new() { "IIS" };
    public bool RemoveOldCertificate { get; set; } = true;

    // Last known cert for this order
    public string? LastThumbprint { get; set; }
    public DateTime? NotAfter { get; set; }

    // Last automated run
    public DateTime? LastRun { get; set; }
    public string? LastResult { get; set; }

    public string DomainsText => string.Join(", ", Domains);
    public string ServersText => string.Join(", ", Servers);
    /// <summary>
    /// Any challenge value other than the two DNS cases is shown as "HTTP".
    /// </summary>
    public string MethodText => Challenge switch
    {
        AcmeChallengeType.Dns01Manual => "DNS (manual)",
        AcmeChallengeType.Dns01Cloudflare => "DNS (Cloudflare)",
        _ => "HTTP"
    };
}
