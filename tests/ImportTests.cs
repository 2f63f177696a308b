/*
 * Runs ImportViewModel's check on real PFX files written to the temp directory: a valid one, an
 * expired one, and one opened with the wrong password. Check empties the shared AppState inventory
 * before each run.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using ExchangeCertManager.ViewModels;
using Xunit;

namespace ExchangeCertManager.Tests;

public class ImportTests
{
    /// <summary>A PFX with a key, valid from <paramref name="from"/> days to <paramref name="to"/> days from now.</summary>
    private static string Pfx(int from, int to, string password)
    {
        // A self-signed certificate with the CN and two SAN names, which the check lists in
        // Details.
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=mail.contoso.com", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var san = new SubjectAlternativeNameBuilder();
        san.AddDnsName("mail.contoso.com");
        san.AddDnsName("autodiscover.contoso.com");
        request.CertificateExtensions.Add(san.Build());
        // The extra 12 hours keep the floored day count at exactly `to`, so 90 shows as "90 days
        // left".
        using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(from), DateTimeOffset.Now.AddDays(to).AddHours(12));
        // Each call gets a unique file name, and the file stays in the temp directory.
        var path = Path.Combine(Path.GetTempPath(), $"ecm-{Guid.NewGuid():N}.pfx");
        // Exported together with its private key, protected by the password.
        File.WriteAllBytes(path, cert.Export(X509ContentType.Pfx, password));
        return path;
    }

    private static ImportViewModel Check(string path, string password)
    {
        AppState.Current.Inventory.Clear();
        // The initializer sets the path and password before the check runs.
        var page = new ImportViewModel(null!) { FilePath = path, Password = password };
        page.CheckCommand.Execute(null);
        return page;
    }

    [Fact]
    public void Check_reads_a_good_pfx_and_lets_it_be_imported()
    {
        var page = Check(Pfx(-10, 90, "pw"), "pw");
        Assert.True(page.IsValid);
        Assert.Equal("Ok", page.DetailsState);
        Assert.Contains("Names: mail.contoso.com, autodiscover.contoso.com", page.Details);
        Assert.Contains("90 days left", page.Details);
        // The suggested friendly name starts with "Imported" and the CN.
        Assert.StartsWith("Imported mail.contoso.com ", page.FriendlyName);
        Assert.True(page.ImportCommand.CanExecute(null));

        // Another file voids the check.
        page.FilePath = "other.pfx";
        Assert.False(page.ImportCommand.CanExecute(null));
    }

    [Fact]
    public void Check_refuses_an_expired_certificate()
    {
        // Expired 3 days (plus 12 hours) ago, so Details gives the age and ends with the refusal,
        // and IsValid is false.
        var page = Check(Pfx(-100, -3, "pw"), "pw");
        Assert.False(page.IsValid);
        Assert.Equal("Error", page.DetailsState);
        Assert.Contains("expired 3 days ago", page.Details);
        Assert.EndsWith("This certificate has expired, so it won't be imported.", page.Details);
    }

    [Fact]
    public void Check_says_when_the_password_is_wrong()
    {
        var page = Check(Pfx(-10, 90, "pw"), "wrong");
        Assert.False(page.IsValid);
        // A wrong password gets one message that covers both a bad password and a file that isn't
        // a PFX.
        Assert.Equal("Couldn't open the file. The password is probably wrong, or it isn't a PFX.", page.Details);
    }
}
