/*
 * Checks how RenewalTask describes a task's result code, and which names GmsaSetupService accepts
 * for a gMSA.
 */
using ExchangeCertManager.Services;
using Xunit;

namespace ExchangeCertManager.Tests;

public class RenewalTaskTests
{
    [Fact]
    public void ResultText_explains_known_failures_and_shows_others_in_hex()
    {
        // unchecked lets these negative 32-bit codes be written as hex literals. One known code
        // gets an explanation, 1 gets a fixed phrase, and any other code is shown in hex.
        Assert.StartsWith("couldn't log on: for a gMSA", RenewalTask.ResultText(unchecked((int)0x8007052E)));
        Assert.Equal("finished with errors (see the log)", RenewalTask.ResultText(1));
        Assert.Equal("returned 0x80070005", RenewalTask.ResultText(unchecked((int)0x80070005)));
    }

    /// <summary>
    /// A name longer than 15 characters, or one with quotes and spaces, is refused.
    /// </summary>
    [Theory]
    [InlineData("gMSA_ExchCert", true)]
    [InlineData("svc-exchange-renew", false)]   // longer than 15
    [InlineData("x' -or '1", false)]
    public void ValidateName_takes_only_a_bare_gMSA_name(string name, bool valid)
        => Assert.Equal(valid, GmsaSetupService.ValidateName(name) is null);
}
