/*
 * Groups the per-server installs of one certificate, keyed by thumbprint, and derives list-view
 * values from them. Subject, issuer, expiry and domains come from the first install only. Pending
 * state, exportability, servers and services combine all installs. Expiry becomes a day count
 * against local time, then a severity and a label.
 */
namespace ExchangeCertManager.Models;

public sealed class CertificateGroup
{
    public required string Thumbprint { get; init; }
    public required List<ServerCertificate> Installs { get; init; }
    public bool IsAuthCertificate { get; set; }

    /// <summary>
    /// Installs must hold at least one entry; every property that reads First throws on an empty
    /// list.
    /// </summary>
    private ServerCertificate First => Installs[0];

    public string Subject => First.Subject;
    public string CommonName => SubjectCn(First.Subject);
    public string Issuer => First.Issuer;
    public string IssuerShort
    {
        get
        {
            var cn = SubjectCn(First.Issuer);
            return cn.Length > 0 ? cn : First.Issuer;
        }
    }
    public string FriendlyName => First.FriendlyName;
    public DateTime? NotAfter => First.NotAfter;
    public List<string> Domains => First.Domains;
    public string DomainsText => string.Join(", ", Domains);
    public bool IsSelfSigned => First.IsSelfSigned;
    public bool IsPending => Installs.All(i => i.IsPending);
    public bool PrivateKeyExportable => Installs.Any(i => i.PrivateKeyExportable);
    public string ServersText => string.Join(", ", Installs.Select(i => i.Server));
    public string ServicesText => string.Join("; ", Installs
        .Where(i => i.HasServices)
        .Select(i => $"{i.Server}: {i.Services}"));
    public bool HasServices => Installs.Any(i => i.HasServices);

    /// <summary>
    /// Takes the floor of the days from local now to expiry: 29.6 days left gives 29, and half a
    /// day past expiry gives -1.
    /// </summary>
    public int? DaysLeft => NotAfter is { } na
        ? (int)Math.Floor((na - DateTime.Now).TotalDays)
        : null;

    public string ExpiryState
    {
        get
        {
            if (IsPending) return "Info";
            if (DaysLeft is not { } days) return "Info";
            // An expired certificate or one with under 30 days left is Error, 30 to 59 days is
            // Warning, and 60 or more is Ok.
            return days < 0 ? "Error" : days < 30 ? "Error" : days < 60 ? "Warning" : "Ok";
        }
    }

    public string ExpiryText
    {
        get
        {
            if (IsPending) return "Pending request";
            if (DaysLeft is not { } days) return "Unknown";
            return days < 0 ? $"Expired {-days}d ago" : $"{days} days";
        }
    }

    public string Badges
    {
        get
        {
            var parts = new List<string>();
            if (IsAuthCertificate) parts.Add("Exchange Auth");
            if (IsSelfSigned) parts.Add("Self-signed");
            if (IsPending) parts.Add("Pending");
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// Returns the text after the first comma-separated part that starts with CN= in any case;
    /// "CN=mail.example.com, O=Org" gives "mail.example.com". Returns an empty string when no part
    /// matches.
    /// </summary>
    public static string SubjectCn(string dn)
    {
        foreach (var part in dn.Split(','))
        {
            var p = part.Trim();
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return p[3..];
        }
        return "";
    }
}
