/*
 * Tests how the model classes read the PowerShell objects that Exchange cmdlets return, and how
 * CertificateGroup turns days left and install status into text, a state and badges.
 */
using System.Management.Automation;
using ExchangeCertManager.Models;
using Xunit;

namespace ExchangeCertManager.Tests;

public class InventoryTests
{
    [Fact]
    public void ServerCertificate_reads_an_Exchange_certificate_object()
    {
        // Values come in mixed shapes: domains with a null, an empty string and a PSObject-wrapped
        // entry, and booleans as both strings and bools.
        var o = Make.Ps(("Thumbprint", "7A3F1C9E42B8D05E6A1F3C7B9D2E4F6A8B0C1D2E"), ("Subject", "CN=mail.contoso.com"),
            ("CertificateDomains", new object?[] { null, "mail.contoso.com", new PSObject("autodiscover.contoso.com"), "" }),
            ("Services", "IMAP, POP, IIS, SMTP"), ("Status", "PendingRequest"), ("NotAfter", new DateTime(2027, 5, 1)),
            ("IsSelfSigned", "False"), ("HasPrivateKey", true), ("PrivateKeyExportable", "True"));

        var c = ServerCertificate.From("EX01", o);

        Assert.Equal("EX01", c.Server);
        // The null and empty entries are dropped, and the PSObject is read as its string.
        Assert.Equal(["mail.contoso.com", "autodiscover.contoso.com"], c.Domains);
        Assert.False(c.IsSelfSigned);
        Assert.True(c.HasPrivateKey);
        Assert.True(c.PrivateKeyExportable);
        Assert.True(c.IsPending);
        Assert.Equal(new DateTime(2027, 5, 1), c.NotAfter);
        // A missing Issuer property reads as an empty string.
        Assert.Equal("", c.Issuer);
    }

    [Fact]
    public void ExchangeServerInfo_falls_back_to_the_name_and_joins_the_roles()
    {
        // The empty Fqdn falls back to Name, and the null role is skipped when the roles are
        // joined.
        var s = ExchangeServerInfo.From(Make.Ps(("Name", "EX01"), ("Fqdn", ""), ("AdminDisplayVersion", "Version 15.2 (Build 2562.17)"),
            ("ServerRole", new object?[] { "Mailbox", null, "ClientAccess" })));
        Assert.Equal("EX01", s.Fqdn);
        Assert.Equal("Mailbox, ClientAccess", s.Roles);
        Assert.Equal("Version 15.2 (Build 2562.17)", s.Version);
    }

    /// <summary>
    /// Expired and 10 days left are Error, 45 is Warning, and 100 is Ok. The expired text uses the
    /// short "d ago" form.
    /// </summary>
    [Theory]
    [InlineData(-3, "Error", "Expired 3d ago")]
    [InlineData(10, "Error", "10 days")]
    [InlineData(45, "Warning", "45 days")]
    [InlineData(100, "Ok", "100 days")]
    public void CertificateGroup_expiry_bands(int days, string state, string text)
    {
        var g = Make.Cert("AA", "mail.contoso.com", days);
        Assert.Equal(state, g.ExpiryState);
        Assert.Equal(text, g.ExpiryText);
    }

    [Fact]
    public void CertificateGroup_is_pending_only_when_every_install_is()
    {
        var g = Make.Cert("AA", "mail.contoso.com", 0, status: "PendingRequest", servers: ["EX01", "EX02"]);
        // When every install is pending, the text, state and badge report pending instead of the
        // days left.
        Assert.Equal(("Pending request", "Info", "Pending"), (g.ExpiryText, g.ExpiryState, g.Badges));

        // One pending install and one valid install of the same thumbprint don't count as pending.
        var mixed = new CertificateGroup { Thumbprint = "AA", Installs = [g.Installs[0], Make.Cert("AA", "mail.contoso.com", 90).Installs[0]] };
        Assert.False(mixed.IsPending);
    }

    [Fact]
    public void SubjectCn_takes_the_first_CN()
    {
        // CN is matched without regard to case, the first one wins, and a subject with no CN gives
        // an empty string.
        Assert.Equal("mail.contoso.com", CertificateGroup.SubjectCn("O=Contoso Ltd, cn=mail.contoso.com, CN=other, C=GB"));
        Assert.Equal("", CertificateGroup.SubjectCn("O=Contoso Ltd, C=GB"));
        // IssuerShort is the issuer's CN.
        Assert.Equal("Contoso Issuing CA", Make.Cert("AA", "x", 1).IssuerShort);
    }
}
