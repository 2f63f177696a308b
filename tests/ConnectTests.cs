/*
 * Checks how ExchangeSession.Describe writes a cmdlet and its parameters as one display line.
 */
using System.Security;
using ExchangeCertManager.Services;
using Xunit;

namespace ExchangeCertManager.Tests;

public class ConnectTests
{
    [Fact]
    public void Describe_writes_the_command_as_typed_with_secrets_masked()
    {
        var secret = new SecureString();
        secret.AppendChar('x');
        // Each kind of value has its own form. Strings are quoted, null becomes a bare switch,
        // false becomes :$false, and ExchangeSession.Null becomes $null. A SecureString is masked,
        // bytes show as a count, arrays are comma-joined or @() when empty, and numbers are
        // written bare.
        var line = ExchangeSession.Describe("Import-ExchangeCertificate", new Dictionary<string, object?>
        {
            ["Server"] = "EX01",
            ["Force"] = null,
            ["Confirm"] = false,
            ["ExternalUrl"] = ExchangeSession.Null,
            ["Password"] = secret,
            ["FileData"] = new byte[12],
            ["DomainName"] = new[] { "a.contoso.com", "b.contoso.com" },
            ["Roles"] = Array.Empty<string>(),
            ["KeySize"] = 2048,
        });

        Assert.Equal("Import-ExchangeCertificate -Server 'EX01' -Force -Confirm:$false -ExternalUrl $null -Password ******** " +
                     "-FileData <12 bytes> -DomainName a.contoso.com,b.contoso.com -Roles @() -KeySize 2048", line);
        // A null parameter dictionary gives the cmdlet name alone.
        Assert.Equal("Get-ExchangeServer", ExchangeSession.Describe("Get-ExchangeServer", null));
    }
}
