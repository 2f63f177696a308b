/*
 * Tests the name matching in HealthService.Covers, how FixService picks a replacement certificate
 * for a connector fix, and the TLS name it writes for a certificate.
 */
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;
using Xunit;

namespace ExchangeCertManager.Tests;

public class HealthTests
{
    /// <summary>
    /// Matching ignores case, and a wildcard stands for exactly one label: *.contoso.com covers
    /// api.contoso.com but neither contoso.com nor a.b.contoso.com.
    /// </summary>
    [Theory]
    [InlineData("MAIL.contoso.com", true)]
    [InlineData("api.contoso.com", true)]
    [InlineData("contoso.com", false)]
    [InlineData("a.b.contoso.com", false)]
    public void Covers_exact_names_and_one_label_under_a_wildcard(string host, bool covered)
        => Assert.Equal(covered, HealthService.Covers(["mail.contoso.com", "*.contoso.com"], host));

    /// <summary>
    /// A send connector fix for EX01 whose current TLS name has the subject CN=mail.contoso.com.
    /// </summary>
    private static readonly HealthFix Fix = new(HealthFixKind.UpdateConnectorCertificate, "Update connector…")
    {
        ConnectorType = "Send", OldTlsName = "<I>CN=Old CA<S>CN=mail.contoso.com, O=Contoso Ltd", Servers = ["EX01"],
    };

    [Fact]
    public void PickConnectorCertificate_prefers_the_same_name_then_SMTP_then_the_latest()
    {
        var sameName = Make.Cert("SAME", "mail.contoso.com", 100);
        var smtp = Make.Cert("SMTP", "smtp.contoso.com", 300, "IIS, SMTP");
        var latest = Make.Cert("LATE", "owa.contoso.com", 400);
        // Each certificate here is ruled out for one reason: expired, self-signed, only a pending
        // request, or installed only on EX02 while the fix targets EX01.
        CertificateGroup[] unusable =
        [
            Make.Cert("EXPIRED", "mail.contoso.com", -1),
            Make.Cert("SELF", "mail.contoso.com", 900, selfSigned: true),
            Make.Cert("PEND", "mail.contoso.com", 900, status: "PendingRequest"),
            Make.Cert("ELSEWHERE", "mail.contoso.com", 900, servers: ["EX02"]),
        ];

        // Each call removes the previous winner, which shows the order of preference: the same CN
        // as the old TLS name, then SMTP enabled, then the latest expiry.
        Assert.Equal("SAME", FixService.PickConnectorCertificate([.. unusable, latest, smtp, sameName], Fix)?.Thumbprint);
        Assert.Equal("SMTP", FixService.PickConnectorCertificate([.. unusable, latest, smtp], Fix)?.Thumbprint);
        Assert.Equal("LATE", FixService.PickConnectorCertificate([.. unusable, latest], Fix)?.Thumbprint);
        Assert.Null(FixService.PickConnectorCertificate(unusable, Fix));
        // With no servers in the fix, the server rule no longer applies, so the EX02 certificate
        // is chosen.
        Assert.Equal("ELSEWHERE", FixService.PickConnectorCertificate(unusable, Fix with { Servers = [] })?.Thumbprint);
    }

    /// <summary>
    /// The issuer and subject come from Make.Cert, each marked with &lt;I&gt; and &lt;S&gt; in that
    /// order.
    /// </summary>
    [Fact]
    public void TlsNameFor_writes_issuer_then_subject()
        => Assert.Equal("<I>CN=Contoso Issuing CA, O=Contoso Ltd<S>CN=mail.contoso.com, O=Contoso Ltd, C=GB",
                        FixService.TlsNameFor(Make.Cert("AA", "mail.contoso.com", 10)));
}
