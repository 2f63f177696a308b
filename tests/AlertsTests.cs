/*
 * Checks AlertService's alert rules against certificates built by Make, all with one shared
 * AlertSettings. The Evaluate test passes each returned state dictionary into the next call, so
 * its assertions only hold in the order written. The other tests check what Describe, Watched and
 * BuildMessage return for fixed lists of certificates.
 */
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;
using Xunit;

namespace ExchangeCertManager.Tests;

public class AlertsTests
{
    /// <summary>
    /// ConnectServer is the only setting given, and every test uses this same instance.
    /// </summary>
    private static readonly AlertSettings Settings = new() { ConnectServer = "ex01.ad.contoso.com" };

    [Fact]
    public void Evaluate_emails_a_window_once_then_the_next_window_down_then_daily_once_expired()
    {
        // Starts empty, so the first certificate seen counts as newly inside a window.
        var state = new Dictionary<string, AlertStateEntry>();
        var now = DateTime.Now;
        // Sends one certificate to Evaluate at the given time, replaces state with the dictionary
        // it returns, and returns the rows due now, so each call sees what the previous one left.
        List<CertificateAlertRow> Run(CertificateGroup g, DateTime at)
        {
            var (due, next) = AlertService.Evaluate([g], Settings, state, at);
            state = next;
            return due;
        }

        // 50 days left falls in the 60-day window, which alerts once; five days on, at 45 days, it
        // is still in that window, so nothing is due.
        Assert.Single(Run(Make.Cert("AA", "mail.contoso.com", 50), now));          // into the 60-day window
        Assert.Empty(Run(Make.Cert("AA", "mail.contoso.com", 45), now.AddDays(5)));   // still in it
        Assert.Single(Run(Make.Cert("AA", "mail.contoso.com", 25), now.AddDays(25))); // the 30-day window
        // The state records the window last alerted, now the 30-day one.
        Assert.Equal(30, state["AA"].Window);

        // Expired: the first run alerts, a second run at the same moment doesn't, and a run a day
        // later alerts again.
        Assert.Single(Run(Make.Cert("AA", "mail.contoso.com", -2), now));
        Assert.Empty(Run(Make.Cert("AA", "mail.contoso.com", -2), now));
        Assert.Single(Run(Make.Cert("AA", "mail.contoso.com", -2), now.AddDays(1)));

        // Renewed: the old thumbprint is forgotten, and the new one is outside every window.
        Assert.Empty(Run(Make.Cert("BB", "mail.contoso.com", 300), now));
        // State for a thumbprint Evaluate no longer sees is dropped, and BB is in no window, so
        // nothing is recorded.
        Assert.Empty(state);
    }

    [Fact]
    public void Describe_says_when_the_next_reminder_is()
    {
        // The rows come back ordered by days left (C at -4, D at 2, A at 45, B at 100), as the
        // NextReminder list shows.
        var rows = AlertService.Describe(
            [Make.Cert("A", "a.contoso.com", 45), Make.Cert("B", "b.contoso.com", 100), Make.Cert("C", "c.contoso.com", -4),
             Make.Cert("D", "d.contoso.com", 2)], Settings);

        // The next reminder is days left minus the next window down: 2 − 1 = 1, 45 − 30 = 15, 100
        // − 60 = 40. An expired certificate gets a daily reminder instead.
        Assert.Equal(["Daily until it's replaced", "In 1 day (1 days before expiry)", "In 15 days (30 days before expiry)",
                      "In 40 days (60 days before expiry)"], rows.Select(r => r.NextReminder));
        Assert.Equal("Expired 4 days ago", rows[0].DaysText);
    }

    [Fact]
    public void Watched_leaves_out_unused_certificates_and_ones_a_later_certificate_covers()
    {
        var old = Make.Cert("OLD", "mail.contoso.com", 20, domains: ["mail.contoso.com", "owa.contoso.com"]);
        var wildcard = Make.Cert("NEW", "*.contoso.com", 300, domains: ["*.contoso.com"]);
        var other = Make.Cert("OTHER", "mail.fabrikam.com", 10);
        var unused = Make.Cert("SPARE", "spare.contoso.com", 5, services: "None");
        var auth = Make.Cert("AUTH", "Microsoft Exchange Server Auth Certificate", 30, services: "", domains: [], auth: true);

        // OLD is dropped because NEW's wildcard covers both of its names and NEW expires later.
        // SPARE is dropped because it has no services. AUTH stays, though it has neither services
        // nor names, because it is the auth certificate.
        var watched = AlertService.Watched([old, wildcard, other, unused, auth]);

        Assert.Equal(["NEW", "OTHER", "AUTH"], watched.Select(g => g.Thumbprint));
    }

    [Fact]
    public void BuildMessage_subject_says_why_it_was_sent()
    {
        // Describe orders by days left, so rows[0] is the expired B and rows[1] is A with 14 days.
        var rows = AlertService.Describe([Make.Cert("A", "mail.contoso.com", 14), Make.Cert("B", "owa.contoso.com", -1)], Settings);
        string Subject(IReadOnlyList<CertificateAlertRow> due, params string[] problems)
            => AlertService.BuildMessage(due, problems, rows, Settings).Subject;

        Assert.Equal("Exchange certificate mail.contoso.com expires in 14 days", Subject([rows[1]]));
        Assert.Equal("Expired: Exchange certificate owa.contoso.com", Subject([rows[0]]));
        Assert.Equal("2 Exchange certificates need attention", Subject(rows));
        // With no rows due, a single problem becomes the subject, cut to 67 characters plus an
        // ellipsis; two or more problems get a general subject.
        Assert.Equal("Exchange certificates: " + new string('x', 67) + "…", Subject([], new string('x', 80)));
        Assert.Equal("Exchange certificates: problems to look at", Subject([], "one", "two"));
    }
}
