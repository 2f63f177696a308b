/*
 * Tests the request page's prefill from an existing certificate, how CertificateService builds the
 * CSR subject, and the name rules in PageViewModel, which NamesPage exposes through public static
 * wrappers.
 */
using ExchangeCertManager.Services;
using ExchangeCertManager.ViewModels;
using Xunit;

namespace ExchangeCertManager.Tests;

public class RequestTests
{
    /// <summary>Reaches PageViewModel's name rules, which every page that takes names shares.</summary>
    private sealed class NamesPage() : PageViewModel(null!)
    {
        public override string Title => "";
        public override string Subtitle => "";
        /// <summary>
        /// Each wrapper passes its arguments straight to the inherited rule.
        /// </summary>
        public static List<string> Split(string text) => SplitNames(text);
        public static string? Validate(IEnumerable<string> names, bool wildcard) => ValidateNames(names, wildcard);
        public static string? Internal(IEnumerable<string> names) => InternalNameWarning(names);
        public static string CommonName(IReadOnlyList<string> names) => PickCommonName(names);
    }

    [Fact]
    public void Renew_prefills_the_request_from_the_certificate()
    {
        // The known servers, against which the prefill matches the certificate's servers.
        AppState.Current.Servers.Clear();
        AppState.Current.Servers.Add(Make.Server("EX01"));
        AppState.Current.Servers.Add(Make.Server("EX02"));
        // Csr starts non-empty, so the test shows that prefilling clears it.
        var page = new RequestViewModel(null!) { Csr = "old" };

        // EX03 isn't a known server and ex02 matches EX02 without regard to case, so EX02 is
        // picked. The CN becomes CommonName, the remaining names go to DomainsText, and the
        // wildcard name sets Wildcard.
        page.PrefillFrom(Make.Cert("AA", "mail.contoso.com", 20, domains: ["mail.contoso.com", "*.contoso.com"], servers: ["EX03", "ex02"]));

        Assert.Equal("mail.contoso.com", page.CommonName);
        Assert.Equal("*.contoso.com", page.DomainsText);
        Assert.Equal("EX02", page.Server?.Name);
        Assert.True(page.Wildcard);
        Assert.StartsWith("Exchange mail.contoso.com ", page.FriendlyName);
        Assert.False(page.HasCsr);
        Assert.False(page.SaveCsrCommand.CanExecute(null));
    }

    [Fact]
    public void BuildSubject_skips_blanks_and_keeps_commas_out_of_values()
    {
        // Fields are trimmed, blanks are skipped, and the comma in the organisation becomes a
        // space, which gives "Contoso  Ltd" with two spaces. The parts come out in the order C, L,
        // O, CN.
        var r = new CsrRequest("EX01", "mail.contoso.com", [], "f", 2048, Organisation: "Contoso, Ltd", City: " Leeds ", County: "", Country: "GB");
        Assert.Equal("C=GB, L=Leeds, O=Contoso  Ltd, CN=mail.contoso.com", CertificateService.BuildSubject(r));
    }

    [Fact]
    public void SplitNames_lowercases_and_drops_repeats()
        => Assert.Equal(["mail.contoso.com", "owa.contoso.com"], NamesPage.Split("Mail.Contoso.com, owa.contoso.com\r\n\tmail.contoso.com;"));

    [Theory]
    [InlineData("*.contoso.com", false, "'*.contoso.com' is a wildcard. Choose the wildcard option.")]
    [InlineData("*.contoso.com", true, null)]
    [InlineData("a*.contoso.com", true, "'a*.contoso.com' isn't a valid DNS name.")]
    [InlineData("exch01", false, "'exch01' isn't a valid DNS name.")]
    [InlineData("mail.contoso.com", false, null)]
    public void ValidateNames(string name, bool wildcard, string? problem)
        => Assert.Equal(problem, NamesPage.Validate(["owa.contoso.com", name], wildcard));

    [Fact]
    public void InternalNameWarning_names_only_internal_names()
    {
        // The two internal names are listed in input order, and a public name alone gives null.
        Assert.StartsWith("Public CAs won't issue for ex01.contoso.local, mail.corp.", NamesPage.Internal(["mail.contoso.com", "ex01.contoso.local", "mail.corp"]));
        Assert.Null(NamesPage.Internal(["mail.contoso.com"]));
    }

    [Fact]
    public void PickCommonName_prefers_mail_then_anything_but_autodiscover()
    {
        // A mail. name wins wherever it appears. Otherwise the first name that isn't autodiscover
        // is used, autodiscover only when it is the only name, and an empty list gives an empty
        // string.
        Assert.Equal("mail.contoso.com", NamesPage.CommonName(["autodiscover.contoso.com", "owa.contoso.com", "mail.contoso.com"]));
        Assert.Equal("owa.contoso.com", NamesPage.CommonName(["autodiscover.contoso.com", "owa.contoso.com"]));
        Assert.Equal("autodiscover.contoso.com", NamesPage.CommonName(["autodiscover.contoso.com"]));
        Assert.Equal("", NamesPage.CommonName([]));
    }
}
