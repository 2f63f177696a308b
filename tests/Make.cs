using System.Management.Automation;
using ExchangeCertManager.Models;
using Xunit;

// AppState.Current is shared by every page, so the tests that fill it don't run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExchangeCertManager.Tests;

/// <summary>Certificates, servers and PowerShell objects shaped like Exchange's.</summary>
internal static class Make
{
    public static ExchangeServerInfo Server(string name) => new() { Name = name, Fqdn = name.ToLowerInvariant() + ".ad.contoso.com" };

    /// <summary>A certificate with <paramref name="days"/> whole days left, installed on the servers given.</summary>
    public static CertificateGroup Cert(string thumbprint, string cn, int days, string services = "IIS", string[]? domains = null,
        string[]? servers = null, bool selfSigned = false, string status = "Valid", bool auth = false) => new()
    {
        Thumbprint = thumbprint,
        IsAuthCertificate = auth,
        Installs = (servers ?? ["EX01"]).Select(s => new ServerCertificate
        {
            Server = s,
            Thumbprint = thumbprint,
            Subject = $"CN={cn}, O=Contoso Ltd, C=GB",
            Issuer = "CN=Contoso Issuing CA, O=Contoso Ltd",
            // Half a day over, so DaysLeft floors to exactly `days`.
            NotAfter = DateTime.Now.AddDays(days).AddHours(12),
            Domains = (domains ?? [cn]).ToList(),
            Services = services,
            Status = status,
            IsSelfSigned = selfSigned,
            PrivateKeyExportable = true,
        }).ToList(),
    };

    public static PSObject Ps(params (string Name, object? Value)[] properties)
    {
        var o = new PSObject();
        foreach (var (name, value) in properties) o.Properties.Add(new PSNoteProperty(name, value));
        return o;
    }
}
