/*
 * Finds Exchange servers by reading the configuration naming context from RootDSE and searching
 * the Exchange services container for server objects. A result is skipped if it has no name or its
 * role value has the edge bit set. Each remaining result becomes a record with an FQDN taken from
 * its TCP network address, a site name from its site DN, and a product label from its serial
 * number. The list puts servers in this computer's site first.
 */
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Text.RegularExpressions;

namespace ExchangeCertManager.Services;

public sealed record DiscoveredServer(string Name, string Fqdn, string Version, string Site, bool InThisSite)
{
    public string Display => $"{Fqdn}   ·   {Version}" + (Site.Length > 0 ? $"   ·   {Site}" : "");
}

public static class ExchangeDiscovery
{
    private const int EdgeRole = 0x40;

    /// <summary>
    /// Runs the blocking directory search on a worker thread so the caller's thread isn't held.
    /// </summary>
    public static Task<List<DiscoveredServer>> FindAsync() => Task.Run(Find);

    private static List<DiscoveredServer> Find()
    {
        using var root = new DirectoryEntry("LDAP://RootDSE");
        string configNc = (string)root.Properties["configurationNamingContext"].Value!;

        using var search = new DirectoryEntry($"LDAP://CN=Microsoft Exchange,CN=Services,{configNc}");
        using var searcher = new DirectorySearcher(search, "(objectClass=msExchExchangeServer)",
            new[] { "name", "networkAddress", "serialNumber", "msExchCurrentServerRoles", "msExchServerSite" })
        { PageSize = 200, SearchScope = SearchScope.Subtree };

        string mySite = "";
        // If the site can't be found it stays empty, and then no server is marked InThisSite.
        try { mySite = ActiveDirectorySite.GetComputerSite().Name; } catch { /* not domain-joined, or no site object */ }

        var result = new List<DiscoveredServer>();
        using var found = searcher.FindAll();
        foreach (SearchResult r in found)
        {
            string name = First(r, "name");
            if (name.Length == 0 || (int.TryParse(First(r, "msExchCurrentServerRoles"), out int roles) && (roles & EdgeRole) != 0))
                continue;   // Edge Transport servers show up in the global catalog; leave those to Edge commands

            // Takes the first address with the ncacn_ip_tcp: prefix and drops those 13 characters,
            // so "ncacn_ip_tcp:ex01.corp.local" gives "ex01.corp.local"; with no such address the
            // name is used instead.
            string fqdn = r.Properties["networkAddress"].Cast<object>()
                           .Select(o => o.ToString() ?? "")
                           .Where(a => a.StartsWith("ncacn_ip_tcp:", StringComparison.OrdinalIgnoreCase))
                           .Select(a => a[13..])
                           .FirstOrDefault() ?? name;

            // Keeps only the first CN of the site DN, or empty if the attribute is missing.
            string site = Regex.Match(First(r, "msExchServerSite"), @"^CN=([^,]+)").Groups[1].Value;

            result.Add(new DiscoveredServer(name, fqdn.ToLowerInvariant(), VersionName(First(r, "serialNumber")),
                                            site, mySite.Length > 0 && site.Equals(mySite, StringComparison.OrdinalIgnoreCase)));
        }

        // Version is compared as a string, so the display label, not the numeric build, decides
        // this order.
        return result.OrderByDescending(s => s.InThisSite).ThenByDescending(s => s.Version).ThenBy(s => s.Name).ToList();
    }

    private static string First(SearchResult r, string attribute)
    {
        var p = r.Properties[attribute];
        // Returns empty for a missing, empty or null-valued attribute, so callers never get null.
        return p is { Count: > 0 } ? p[0]?.ToString() ?? "" : "";
    }

    private static string VersionName(string serial)
    {
        var m = Regex.Match(serial, @"Version (\d+)\.(\d+) \(Build (\d+)");
        // A serial number that doesn't match the pattern is shown unchanged.
        if (!m.Success) return serial;

        int major = int.Parse(m.Groups[1].Value), minor = int.Parse(m.Groups[2].Value), build = int.Parse(m.Groups[3].Value);

        // For example "Version 15.2 (Build 1258" gives "Exchange 2019 (15.2.1258)", while 15.2
        // with a build of 2562 or above is labeled Exchange SE.
        string product = (major, minor) switch
        {
            (15, 2) when build >= 2562 => "Exchange SE",
            (15, 2) => "Exchange 2019",
            (15, 1) => "Exchange 2016",
            (15, 0) => "Exchange 2013",
            _ => "Exchange",
        };

        return $"{product} ({major}.{minor}.{build})";
    }
}
