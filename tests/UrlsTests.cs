/*
 * Tests UrlsViewModel and VirtualDirectoryService.Plan on two servers as Page builds them. Each
 * server has one entry per UrlKinds item plus Outlook Anywhere and Autodiscover, with internal
 * URLs on the server FQDN and external URLs only on EX01. The tests check the hosts Load suggests,
 * the changes and commands a preview produces, the certificate coverage warning, and how
 * deselecting a server or editing a host disables Apply until the next preview.
 */
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;
using ExchangeCertManager.ViewModels;
using Xunit;

namespace ExchangeCertManager.Tests;

public class UrlsTests
{
    /// <summary>Two servers as a fresh install leaves them: internal URLs on the server names, external only on EX01.</summary>
    private static UrlsViewModel Page()
    {
        // Page replaces the shared AppState servers with EX01 and EX02.
        var state = AppState.Current;
        state.Servers.Clear();
        state.Servers.Add(Make.Server("EX01"));
        state.Servers.Add(Make.Server("EX02"));
        var page = new UrlsViewModel(null!);
        // OnShown runs after the servers are in AppState and before Load.
        page.OnShown();

        var entries = new List<VdirEntry>();
        foreach (var (server, external) in new[] { ("EX01", "mail.contoso.com"), ("EX02", "") })
        {
            // The same FQDN that Make.Server gives, for example ex01.ad.contoso.com.
            var fqdn = server.ToLowerInvariant() + ".ad.contoso.com";
            foreach (var kind in VirtualDirectoryService.UrlKinds)
                entries.Add(new VdirEntry
                {
                    Server = server, Kind = kind.Key, Label = kind.Label, Identity = $"{server}\\{kind.Key}",
                    Internal = $"https://{fqdn}{kind.Path}", External = external.Length == 0 ? "" : $"https://{external}{kind.Path}",
                });
            // Outlook Anywhere holds bare host names rather than URLs.
            entries.Add(new VdirEntry { Server = server, Kind = "Outlook Anywhere", Label = "Outlook Anywhere", Identity = $"{server}\\Rpc", Internal = fqdn, External = external });
            // Autodiscover has only an internal URL, and its identity is the server name.
            entries.Add(new VdirEntry { Server = server, Kind = "Autodiscover", Label = "Autodiscover", Identity = server, Internal = $"https://{fqdn}/Autodiscover/Autodiscover.xml" });
        }
        page.Load(entries);
        return page;
    }

    [Fact]
    public void Load_suggests_the_shared_namespace_not_the_server_names()
    {
        var page = Page();
        // EX01's external host, not the server names, is suggested for internal use too, so
        // SameAsInternal is on.
        Assert.Equal("mail.contoso.com", page.InternalHost);
        Assert.True(page.SameAsInternal);
        Assert.Equal("autodiscover.contoso.com", page.AutodiscoverHost);
    }

    [Fact]
    public void Preview_plans_only_the_urls_that_differ_and_checks_the_iis_certificate_covers_them()
    {
        // One certificate that names only mail.contoso.com, installed on both servers for IIS and
        // SMTP.
        AppState.Current.Inventory.Clear();
        AppState.Current.Inventory.Add(Make.Cert("AA", "mail.contoso.com", 200, "IIS, SMTP", ["mail.contoso.com"], ["EX01", "EX02"]));
        var page = Page();
        page.PreviewCommand.Execute(null);

        // EX01: six internal URLs, Outlook Anywhere's internal name and the SCP. EX02: those plus its external side.
        Assert.Equal(16, page.Changes.Count);
        // EX02's OWA change sets both sides at once, because its external URL was empty.
        var owa = page.Changes.Single(c => c.Entry.Server == "EX02" && c.Entry.Kind == "OWA");
        Assert.Equal("Set-OwaVirtualDirectory", owa.Command);
        Assert.Equal("internal https://mail.contoso.com/owa; external https://mail.contoso.com/owa", owa.After);
        var scp = page.Changes.Single(c => c.Entry.Server == "EX01" && c.Entry.Kind == "Autodiscover");
        // CommandText is the full command line, with the identity and URL quoted.
        Assert.Equal("Set-ClientAccessService -Identity 'EX01' -AutoDiscoverServiceInternalUri 'https://autodiscover.contoso.com/Autodiscover/Autodiscover.xml'", scp.CommandText);

        // The certificate names only mail.contoso.com, so the autodiscover host is reported as not
        // covered.
        Assert.Equal("Warning", page.CoverageState);
        Assert.Contains("EX01: mail.contoso.com doesn't cover autodiscover.contoso.com", page.Coverage);
        Assert.True(page.ApplyCommand.CanExecute(null));
        page.Servers[1].IsSelected = false;   // an unticked server voids the preview like a changed host
        Assert.False(page.ApplyCommand.CanExecute(null));
        // A new preview with one server selected makes Apply available again, and editing a host
        // voids it once more.
        page.PreviewCommand.Execute(null);
        Assert.True(page.ApplyCommand.CanExecute(null));
        page.InternalHost = "owa.contoso.com";
        Assert.False(page.ApplyCommand.CanExecute(null));
    }

    [Fact]
    public void Plan_blanks_ecp_externally_only_when_set_and_leaves_unticked_servers_alone()
    {
        // EX01's ECP already has the planned URLs on both sides. EX02's differs, but EX02 isn't
        // among the plan's servers.
        var entries = new[]
        {
            new VdirEntry { Server = "EX01", Kind = "ECP", Label = "ECP", Identity = "EX01\\ecp", Internal = "https://mail.contoso.com/ecp", External = "https://mail.contoso.com/ecp" },
            new VdirEntry { Server = "EX02", Kind = "ECP", Label = "ECP", Identity = "EX02\\ecp", Internal = "https://x/ecp", External = "" },
        };
        // Servers holds lowercase ex01, so it matches EX01 without regard to case.
        // EcpExternalBlank asks for the external ECP URL to be cleared.
        var plan = new NamespacePlan { InternalHost = "mail.contoso.com", ExternalHost = "mail.contoso.com", EcpExternalBlank = true, Servers = ["ex01"], Kinds = ["ECP"] };

        // Only EX01 changes, and only its ExternalUrl, because its internal URL already matches.
        var change = Assert.Single(VirtualDirectoryService.Plan(entries, plan));
        // The cleared value is the ExchangeSession.Null instance itself, which the command text
        // writes as $null.
        Assert.Same(ExchangeSession.Null, change.Parameters["ExternalUrl"]);
        Assert.Equal("Set-EcpVirtualDirectory -Identity 'EX01\\ecp' -ExternalUrl $null", change.CommandText);
    }
}
