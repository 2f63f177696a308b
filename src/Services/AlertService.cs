/*
 * Watches certificate groups for expiry, decides which ones to email about, and sends the email.
 * Describe keeps only the groups that matter and turns them into rows, each with a note on the
 * next reminder. Evaluate compares those rows with the per-thumbprint state read by LoadState and
 * returns the rows now due plus a replacement state for SaveState. BuildMessage renders the due
 * rows and any problems as a plain-text and an HTML body. SendAsync delivers the message either by
 * an HTTPS API call to SMTP2Go or over SMTP, retrying without TLS when needed. The class shares a
 * JSON state file, a DPAPI-encrypted API key file and one static HttpClient.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ExchangeCertManager.Models;

namespace ExchangeCertManager.Services;

/// <summary>
/// One watched certificate reduced to display values. DaysLeft is negative once the certificate has
/// expired, and NextReminder is the sentence built in Describe.
/// </summary>
public sealed record CertificateAlertRow(
    string Name,
    string Thumbprint,
    string Servers,
    string Services,
    DateTime? Expires,
    int DaysLeft,
    bool IsAuth,
    string Status,
    string NextReminder)
{
    /// <summary>
    /// Thresholds run from the smallest up: -3 gives Error, 10 gives Warning, 45 gives Info and 90
    /// gives Ok.
    /// </summary>
    public string State => DaysLeft switch
    {
        < 0 => "Error",
        <= 14 => "Warning",
        <= 60 => "Info",
        _ => "Ok"
    };

    /// <summary>
    /// Handles singular and plural, so 1 gives "1 day" and -2 gives "Expired 2 days ago".
    /// </summary>
    public string DaysText => DaysLeft >= 0
        ? $"{DaysLeft} day{(DaysLeft == 1 ? "" : "s")}"
        : $"Expired {-DaysLeft} day{(DaysLeft == -1 ? "" : "s")} ago";
}

/// <summary>
/// One email in both forms, so either transport can send a text body with an HTML alternative.
/// </summary>
public sealed record AlertMessage(string Subject, string Text, string Html);

/// <summary>
/// Email when Exchange certificates are about to expire, sent either through SMTP2Go's
/// HTTPS API (no SMTP submission to authenticate against) or over classic SMTP.
/// </summary>
public static class AlertService
{
    /// <summary>
    /// Maps each thumbprint to the last reminder window it was emailed for. Evaluate relies on this
    /// to avoid repeating an email.
    /// </summary>
    private static readonly string StateFile = Path.Combine(AppPaths.ProgramData, "alerts-state.json");
    private static readonly string Smtp2GoKeyFile = Path.Combine(AppPaths.ProgramData, "smtp2go.key");
    private const string Smtp2GoEndpoint = "https://api.smtp2go.com/v3/email/send";

    /// <summary>
    /// A single client is shared by every SMTP2Go send. Its 60-second timeout matches the SMTP
    /// client's 60_000 ms.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    // --- SMTP2Go API key (same DPAPI machine scope as the bind password) ---
    public static bool HasSmtp2GoKey => File.Exists(Smtp2GoKeyFile);

    /// <summary>
    /// Trims the key before encrypting it. LocalMachine scope ties decryption to this machine
    /// rather than to one user account.
    /// </summary>
    public static void SaveSmtp2GoKey(string key)
    {
        // Makes sure the directory exists before the write, because WriteAllBytes does not create
        // it.
        AppPaths.EnsureSecureDirectory(AppPaths.ProgramData);
        File.WriteAllBytes(Smtp2GoKeyFile,
            ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.LocalMachine));
        Log.Success("SMTP2Go API key saved (encrypted, Administrators and SYSTEM only)");
    }

    /// <summary>
    /// Returns null when no key file exists. If the bytes cannot be decrypted on this machine,
    /// Unprotect throws and that exception reaches the caller.
    /// </summary>
    private static string? LoadSmtp2GoKey() => !File.Exists(Smtp2GoKeyFile) ? null :
        Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(Smtp2GoKeyFile), null, DataProtectionScope.LocalMachine));

    public static void DeleteSmtp2GoKey()
    {
        // Logs the removal even when no file was there.
        if (File.Exists(Smtp2GoKeyFile)) File.Delete(Smtp2GoKeyFile);
        Log.Info("SMTP2Go API key removed");
    }

    /// <summary>Groups that need watching: explicitly on a service, or covering one that is.</summary>
    public static List<CertificateGroup> Watched(IEnumerable<CertificateGroup> groups)
    {
        // A group is in use when it is the auth certificate or is bound to at least one service.
        var inUse = groups.Where(g => g.IsAuthCertificate || g.HasServices).ToList();
        // Drops a group when another in-use group with services expires later and covers every one
        // of its domains, meaning a replacement is already in place. Auth certificates, and groups
        // with no domains, are always kept.
        return inUse.Where(g => g.IsAuthCertificate || !inUse.Any(h =>
            !ReferenceEquals(h, g) && h.HasServices
            && h.NotAfter > g.NotAfter
            && g.Domains.Count > 0 && g.Domains.All(d => Covers(h.Domains, d)))).ToList();
    }

    /// <summary>
    /// Matches either an exact case-insensitive name or a wildcard one label deep. For example,
    /// *.example.com covers mail.example.com but neither example.com nor a.b.example.com.
    /// </summary>
    private static bool Covers(IEnumerable<string> names, string name) => names.Any(n =>
        n.Equals(name, StringComparison.OrdinalIgnoreCase) ||
        (n.StartsWith("*.", StringComparison.Ordinal) && name.Contains('.') &&
         name[(name.IndexOf('.') + 1)..].Equals(n[2..], StringComparison.OrdinalIgnoreCase)));

    /// <summary>The reminder window a certificate currently falls into, or null if it's outside them.</summary>
    public static int? WindowFor(int daysLeft, IEnumerable<int> reminderDays)
    {
        // An expired certificate falls into window 0, which Evaluate treats as the daily reminder.
        if (daysLeft < 0) return 0;
        // The current window is the smallest reminder day still at or above daysLeft. With 60, 14
        // and 1: 10 days gives 14, 0 days gives 1, and 90 days gives null.
        var due = reminderDays.Where(w => daysLeft <= w).ToList();
        return due.Count > 0 ? due.Min() : null;
    }

    /// <summary>
    /// Picks the first non-empty value in this order: common name, friendly name, then thumbprint.
    /// The auth certificate always gets a fixed label instead.
    /// </summary>
    private static string NameOf(CertificateGroup g) => g.IsAuthCertificate
        ? "Exchange Auth (OAuth) certificate"
        : g.CommonName is { Length: > 0 } cn
            ? cn
            : g.FriendlyName is { Length: > 0 } f ? f : g.Thumbprint;

    /// <summary>What each watched certificate is, with a human description of when it'll be reminded about.</summary>
    public static List<CertificateAlertRow> Describe(IEnumerable<CertificateGroup> groups, AlertSettings settings)
    {
        // Keeps only positive windows and sorts them largest first, so windows[0] is the earliest
        // reminder.
        var windows = settings.ReminderDays.Where(d => d > 0).OrderByDescending(d => d).ToList();
        return Watched(groups).OrderBy(g => g.NotAfter).Select(g =>
        {
            // A missing expiry date counts as 0 days, so such a certificate lands in the smallest
            // window.
            var days = g.DaysLeft ?? 0;
            string next;
            if (days < 0)
            {
                next = "Daily until it's replaced";
            }
            else
            {
                var current = WindowFor(days, windows);
                // Finds the next smaller window the certificate has yet to reach, or -1 if there
                // is none. With 60, 14 and 1 at 20 days, current is 60 and after is 14.
                var after = windows.Where(w => w < days && (current is null || w < current)).DefaultIfEmpty(-1).Max();
                // Worked examples with 60, 14 and 1. At 90 days the text is "In 30 days (60 days
                // before expiry)". At 20 days it is "In 6 days (14 days before expiry)". At 1 or 0
                // days, or when there are no windows, it is "When it expires".
                next = current is null && windows.Count > 0
                    ? $"In {days - windows[0]} days ({windows[0]} days before expiry)"
                    : after < 0
                        ? "When it expires"
                        : $"In {days - after} day{(days - after == 1 ? "" : "s")} ({after} days before expiry)";
            }

            // Install service lists are comma-joined strings. They are split, de-duplicated
            // ignoring case, and sorted so the row text stays the same from run to run.
            var services = string.Join(", ", g.Installs.Where(i => i.HasServices)
                .SelectMany(i => i.Services.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x));

            // The auth certificate shows "Auth" in place of a service list.
            return new CertificateAlertRow(NameOf(g), g.Thumbprint, g.ServersText,
                g.IsAuthCertificate ? "Auth" : services, g.NotAfter, days, g.IsAuthCertificate, g.ExpiryText, next);
        }).ToList();
    }

    public static Dictionary<string, AlertStateEntry> LoadState()
    {
        try
        {
            // A missing file or JSON null gives empty state. Any read or parse failure does too,
            // and then every certificate inside a window becomes due again.
            return !File.Exists(StateFile)
                ? new()
                : JsonSerializer.Deserialize<Dictionary<string, AlertStateEntry>>(File.ReadAllText(StateFile)) ?? new();
        }
        catch { return new(); }
    }

    public static void SaveState(Dictionary<string, AlertStateEntry> state)
    {
        // Makes sure the directory exists before the write, because WriteAllText does not create
        // it.
        AppPaths.EnsureSecureDirectory(AppPaths.ProgramData);
        File.WriteAllText(StateFile, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Works out which certificates to email about. A window is emailed once — when the
    /// certificate first falls into it — and again only when it moves into the next window
    /// down, so 60, 14 and 1 days means three emails, then one a day once it has expired.
    /// </summary>
    public static (List<CertificateAlertRow> Due, Dictionary<string, AlertStateEntry> State)
        Evaluate(IEnumerable<CertificateGroup> groups, AlertSettings settings,
                 Dictionary<string, AlertStateEntry> state, DateTime now)
    {
        var rows = Describe(groups, settings);
        // The new state is rebuilt only from current rows. Thumbprints that are no longer watched,
        // or that have left every window, are dropped, and if one comes back it is treated as
        // never emailed.
        var next = new Dictionary<string, AlertStateEntry>(StringComparer.OrdinalIgnoreCase);
        var due = new List<CertificateAlertRow>();

        foreach (var r in rows)
        {
            var window = WindowFor(r.DaysLeft, settings.ReminderDays);
            // prev is null for a thumbprint that has never been emailed.
            state.TryGetValue(r.Thumbprint, out var prev);

            // Due when it's entered a window we haven't emailed about, or it's been a day
            // since the last expired-certificate email.
            var isDue = window is not null && (prev is null || window < prev.Window ||
                (window == 0 && prev.LastSent.Date < now.Date));

            if (isDue)
            {
                due.Add(r);
                // isDue can only be true when window is non-null. LastSent records this run's
                // time, which is what the daily check for expired certificates compares against.
                next[r.Thumbprint] = new AlertStateEntry { Name = r.Name, Window = window!.Value, LastSent = now };
            }
            else if (window is not null)
            {
                // Carries the old entry forward unchanged. This branch is reached only when prev
                // exists, because a null prev inside a window is always due.
                next[r.Thumbprint] = prev!;
            }
        }

        return (due, next);
    }

    /// <summary>The alert email, as plain text and as HTML, with a subject saying why it was sent.</summary>
    public static AlertMessage BuildMessage(IReadOnlyList<CertificateAlertRow> due, IReadOnlyList<string> problems,
                                            IReadOnlyList<CertificateAlertRow> all, AlertSettings settings)
    {
        string subject;
        // With nothing due, the subject describes the problems, shortened when there is exactly
        // one.
        if (due.Count == 0)
        {
            subject = problems.Count == 1
                ? "Exchange certificates: " + Shorten(problems[0])
                : "Exchange certificates: problems to look at";
        }
        else if (due.Count == 1)
        {
            var d = due[0];
            subject = d.DaysLeft < 0
                ? "Expired: Exchange certificate " + d.Name
                : "Exchange certificate " + d.Name + " expires in " + d.DaysText;
        }
        else
        {
            subject = $"{due.Count} Exchange certificates need attention";
        }

        var server = settings.ConnectServer;

        var text = new StringBuilder();
        // Uses the local clock at build time, not the now passed to Evaluate.
        text.AppendLine($"Exchange Certificate Manager checked the certificates through {server} at {DateTime.Now:d MMMM yyyy HH:mm}.");
        text.AppendLine();

        if (due.Count > 0)
        {
            text.AppendLine("Needs attention:");
            foreach (var d in due) text.AppendLine($"- {Describe(d)}");
            text.AppendLine();
        }

        if (problems.Count > 0)
        {
            text.AppendLine("Problems:");
            foreach (var p in problems) text.AppendLine($"- {p}");
            text.AppendLine();
        }

        // Lists every other row within the largest reminder day, which is 60 when none are set.
        // These rows include expired certificates that have already had today's email.
        var rows = all.Where(a => due.All(d => d.Thumbprint != a.Thumbprint) &&
                                  a.DaysLeft <= settings.ReminderDays.DefaultIfEmpty(60).Max()).ToList();

        if (rows.Count > 0)
        {
            text.AppendLine("Also coming up (already reminded):");
            foreach (var a in rows)
                text.AppendLine($"- {a.Name}: {(a.DaysLeft < 0 ? "expired" : a.DaysText + " left")} ({a.Expires:d MMM yyyy})");
            text.AppendLine();
        }

        // Largest first, so 60, 14 and 1 reads as "60, 14, 1".
        var reminders = string.Join(", ", settings.ReminderDays.OrderByDescending(x => x));

        text.AppendLine("To renew, open Exchange Certificate Manager. Let's Encrypt certificates renew themselves 30 days before expiry; anything else needs a new request, or a PFX to import.");
        text.AppendLine($"Reminders are sent {reminders} days before expiry, and daily once a certificate has expired. Change them on the Alerts page.");

        // Every value placed into the HTML goes through this encoder, including certificate names,
        // server names and problem text.
        Func<string, string> enc = s => WebUtility.HtmlEncode(s) ?? "";

        var html = new StringBuilder();
        html.Append("<div style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px;color:#1f1f1f;max-width:680px\">");
        html.Append("<div style=\"border-top:4px solid #8A4E2E;padding-top:12px;font-weight:600;font-size:16px;color:#8A4E2E\">Exchange Certificate Manager</div>");
        html.Append($"<p>Checked the certificates through {enc(server)} at {enc(DateTime.Now.ToString("d MMMM yyyy HH:mm"))}.</p>");

        if (due.Count > 0)
        {
            html.Append("<p style=\"font-weight:600;margin-bottom:4px\">Needs attention</p><table style=\"border-collapse:collapse;width:100%\">");
            html.Append("<tr style=\"text-align:left;color:#6b6b6b;font-size:12px\"><th style=\"padding:6px 8px\">CERTIFICATE</th><th style=\"padding:6px 8px\">EXPIRES</th><th style=\"padding:6px 8px\">SERVERS</th><th style=\"padding:6px 8px\">SERVICES</th></tr>");
            foreach (var d in due)
            {
                // Expired rows are red, rows at 14 days or fewer are amber, and later ones use the
                // normal text colour.
                var colour = d.DaysLeft < 0 ? "#B3261E" : d.DaysLeft <= 14 ? "#A15C00" : "#1f1f1f";
                var expires = d.Expires?.ToString("d MMM yyyy") ?? "";
                var left = d.DaysLeft < 0 ? d.DaysText : d.DaysText + " left";
                html.Append($"<tr style=\"border-top:1px solid #e5e5e5\"><td style=\"padding:6px 8px\">{enc(d.Name)}<br><span style=\"font-family:Consolas,monospace;font-size:11px;color:#6b6b6b\">{enc(d.Thumbprint)}</span></td>");
                html.Append($"<td style=\"padding:6px 8px;color:{colour};font-weight:600\">{enc(expires)}<br>{enc(left)}</td>");
                html.Append($"<td style=\"padding:6px 8px\">{enc(d.Servers)}</td><td style=\"padding:6px 8px\">{enc(d.Services)}</td></tr>");
            }
            html.Append("</table>");
        }

        if (problems.Count > 0)
        {
            html.Append("<p style=\"font-weight:600;margin-bottom:4px;color:#B3261E\">Problems</p><ul>");
            foreach (var p in problems) html.Append($"<li>{enc(p)}</li>");
            html.Append("</ul>");
        }

        if (rows.Count > 0)
        {
            html.Append("<p style=\"font-weight:600;margin-bottom:4px\">Also coming up (already reminded)</p><ul>");
            foreach (var a in rows)
            {
                var expires = a.Expires?.ToString("d MMM yyyy") ?? "";
                var left = a.DaysLeft < 0 ? "expired" : a.DaysText + " left";
                html.Append($"<li>{enc(a.Name)}: {enc(left)} ({enc(expires)})</li>");
            }
            html.Append("</ul>");
        }

        html.Append("<p style=\"color:#6b6b6b;font-size:12px\">To renew, open Exchange Certificate Manager. Let's Encrypt certificates renew themselves 30 days before expiry; anything else needs a new request, or a PFX to import. ");
        html.Append($"Reminders are sent {enc(reminders)} days before expiry, and daily once a certificate has expired.</p></div>");

        return new AlertMessage(subject, text.ToString(), html.ToString());
    }

    /// <summary>
    /// The one-line plain-text form of a due row. The Services part is left out when the row has
    /// none.
    /// </summary>
    private static string Describe(CertificateAlertRow d) =>
        $"{d.Name} {(d.DaysLeft < 0 ? $"EXPIRED on {d.Expires:d MMM yyyy} ({d.DaysText})" : $"expires on {d.Expires:d MMM yyyy} ({d.DaysText} left)")}. " +
        $"Servers: {d.Servers}.{(d.Services.Length > 0 ? " Services: " + d.Services + "." : "")} Thumbprint {d.Thumbprint}.";

    /// <summary>
    /// Strings longer than 70 characters become the first 67 plus an ellipsis, so an 80-character
    /// problem gives 68 characters.
    /// </summary>
    private static string Shorten(string s) => s.Length > 70 ? s[..67] + "…" : s;

    public static AlertMessage TestMessage(AlertSettings settings)
    {
        // Reports this machine and the Windows account the process runs as, so the test shows
        // which identity the real alerts will use.
        var text = $"This is a test from Exchange Certificate Manager on {Environment.MachineName}, sent as {System.Security.Principal.WindowsIdentity.GetCurrent().Name}.\n\n" +
                   $"Expiry reminders will come from here {string.Join(", ", settings.ReminderDays.OrderByDescending(x => x))} days before a certificate expires.";
        var html = "<div style=\"font-family:Segoe UI,Arial,sans-serif;font-size:14px\"><div style=\"border-top:4px solid #8A4E2E;padding-top:12px;font-weight:600;color:#8A4E2E\">Exchange Certificate Manager</div><p>" +
                   WebUtility.HtmlEncode(text).Replace("\n", "<br>") + "</p></div>";
        return new("Test: Exchange certificate alerts", text, html);
    }

    // --- sending ---

    public static async Task SendAsync(AlertSettings settings, AlertMessage message, CancellationToken ct = default)
    {
        // Only entries containing '@' count as recipients. Both checks throw before any network
        // call is made.
        var to = settings.Recipients.Where(r => r.Contains('@')).ToList();
        if (to.Count == 0) throw new InvalidOperationException("There are no recipients to send to.");
        if (!settings.From.Contains('@')) throw new InvalidOperationException("Set the From address first.");

        if (settings.Delivery == AlertDelivery.Smtp2Go) await SendSmtp2GoAsync(settings, to, message, ct);
        else await SendSmtpAsync(settings, to, message, ct);

        // Reached only when the transport did not throw, so a success line is logged only after
        // delivery was accepted.
        Log.Success("Alert email sent to " + string.Join(", ", to) + ": " + message.Subject);
    }

    /// <summary>
    /// One HTTPS POST to SMTP2Go's send-email endpoint, authenticated by the API key in a header.
    /// No SMTP submission is involved, so none of Exchange's AUTH / Send As rules apply — the
    /// from address is looked up against senders verified in SMTP2Go instead.
    /// </summary>
    private static async Task SendSmtp2GoAsync(AlertSettings settings, List<string> to, AlertMessage message, CancellationToken ct)
    {
        // The sender address must be set up as a verified sender in SMTP2Go, as the error text
        // below says.
        var key = LoadSmtp2GoKey() ?? throw new InvalidOperationException("No SMTP2Go API key is saved. Add one on the Alerts page.");

        // The anonymous type's property names become the JSON field names, and the recipient list
        // goes in as an array.
        var body = new
        {
            sender = "Exchange Certificate Manager <" + settings.From + ">",
            to,
            subject = message.Subject,
            text_body = message.Text,
            html_body = message.Html
        };

        using var req = new HttpRequestMessage(HttpMethod.Post, Smtp2GoEndpoint)
        {
            Content = JsonContent.Create(body)
        };
        req.Headers.Add("X-Smtp2go-Api-Key", key);
        req.Headers.UserAgent.ParseAdd("ExchangeCertManager/" + UpdateService.CurrentText);

        // The body is read whatever the status, because the API can return a failure inside an
        // otherwise successful response.
        using var resp = await Http.SendAsync(req, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        string? error = null;
        try
        {
            using var doc = JsonDocument.Parse(text);
            if (doc.RootElement.TryGetProperty("data", out var data))
            {
                if (data.TryGetProperty("error", out var e))
                    error = e.GetString();
                // A bad address is reported here with "failed" rather than as an "error".
                else if (data.TryGetProperty("failed", out var failed) && failed.ValueKind == JsonValueKind.Number && failed.GetInt32() > 0)
                    error = data.TryGetProperty("failures", out var f) ? $"some recipients failed: {f}" : "some recipients failed";
            }
        }
        catch { /* no JSON body: fall back to the HTTP status below */ }

        // Throws on either a non-success status or an error found in the body. The reported text
        // falls back to the status code and reason phrase.
        if (!resp.IsSuccessStatusCode || error is not null)
            throw new InvalidOperationException($"SMTP2Go: {error ?? $"{(int)resp.StatusCode} {resp.ReasonPhrase}"}. Check the API key can send, and that the From address is a verified sender in SMTP2Go.");
    }

    /// <summary>
    /// Plain SMTP. Tries STARTTLS first and falls back to no TLS only when the failure is a
    /// TLS one — a bad certificate or a server that doesn't offer it — since an internal
    /// Exchange connector frequently doesn't. A real authentication or 'not permitted' answer
    /// never triggers the fallback, and nor does signing in with the Windows account.
    /// </summary>
    private static async Task SendSmtpAsync(AlertSettings settings, List<string> to, AlertMessage message, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(settings.SmtpServer))
            throw new InvalidOperationException("Set the SMTP server first.");

        try
        {
            // The first attempt uses the configured STARTTLS setting.
            await SendSmtpOnceAsync(settings, to, message, settings.SmtpStartTls, ct);
        }
        catch (Exception ex) when (settings.SmtpStartTls && !settings.SmtpUseWindowsAccount && IsTlsFailure(ex))
        {
            Log.Warn($"SMTP: TLS to {settings.SmtpServer} failed ({Inner(ex).Message}), so the alert is sent without it");
            await SendSmtpOnceAsync(settings, to, message, false, ct);
        }
    }

    /// <summary>
    /// Sends once with the given TLS setting. The HTML goes in as an alternate view, so clients
    /// that cannot show it fall back to the plain-text body.
    /// </summary>
    private static async Task SendSmtpOnceAsync(AlertSettings settings, List<string> to, AlertMessage message, bool tls, CancellationToken ct)
    {
        using var mail = new MailMessage
        {
            From = new MailAddress(settings.From, "Exchange Certificate Manager"),
            Subject = message.Subject,
            SubjectEncoding = Encoding.UTF8,
            BodyEncoding = Encoding.UTF8
        };
        foreach (var r in to) mail.To.Add(r);
        mail.Body = message.Text;
        mail.AlternateViews.Add(AlternateView.CreateAlternateViewFromString(message.Html, Encoding.UTF8, "text/html"));

        // The server name is trimmed before use, and the port comes straight from settings.
        using var client = new SmtpClient(settings.SmtpServer.Trim(), settings.SmtpPort)
        {
            EnableSsl = tls,
            DeliveryMethod = SmtpDeliveryMethod.Network,
            Timeout = 60_000,
            // Send as the signed-in Windows account only when asked to; otherwise anonymously.
            UseDefaultCredentials = settings.SmtpUseWindowsAccount
        };
        // Clearing the credentials makes the send anonymous when Windows sign-in is off.
        if (!settings.SmtpUseWindowsAccount) client.Credentials = null;

        try
        {
            await client.SendMailAsync(mail, ct);
        }
        catch (SmtpException ex)
        {
            // The SmtpException is kept as the inner exception, so IsTlsFailure can still find a
            // TLS cause when deciding on the retry.
            throw new InvalidOperationException(ExplainSmtp(ex, settings), ex);
        }
    }

    /// <summary>
    /// Follows the InnerException chain to its end, which is usually the socket or TLS error with
    /// the most specific message.
    /// </summary>
    private static Exception Inner(Exception ex)
    {
        while (ex.InnerException is not null) ex = ex.InnerException;
        return ex;
    }

    private static bool IsTlsFailure(Exception ex)
    {
        // Walks the whole chain, because the TLS error can sit under both the wrapping
        // InvalidOperationException and the SmtpException.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is System.Security.Authentication.AuthenticationException) return true;
            if (e.Message.Contains("secure connection", StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    private static string ExplainSmtp(SmtpException ex, AlertSettings settings)
    {
        // Matching runs on both the outer and the innermost message, because status codes and
        // socket errors can appear in either.
        var inner = Inner(ex).Message;
        var msg = ex.Message + " " + inner;

        // 5.7.1 "not authenticated / Client was not authenticated / not permitted / not permitted to relay"
        if (msg.Contains("5.7.1", StringComparison.Ordinal) ||
            msg.Contains("not authenticated", StringComparison.OrdinalIgnoreCase) ||
            msg.Contains("permission", StringComparison.OrdinalIgnoreCase))
        {
            return $"Exchange refused it ({ex.Message.Trim()}). Exchange doesn't accept anonymous mail that claims to come from one of its own domains, or relay to outside addresses. Either tick 'Sign in with the Windows account' (the task's account needs a mailbox, or Send As on the From address), use a From address outside your accepted domains, or add a receive connector that lets this server relay.";
        }
        // 5.7.57 / 5.7.3 "client was not authenticated" / TLS
        if (msg.Contains("5.7.57", StringComparison.Ordinal) || msg.Contains("5.7.3", StringComparison.Ordinal))
            return $"Exchange wanted a signed-in client ({ex.Message.Trim()}). Tick 'Sign in with the Windows account', or use port 25 instead of 587.";
        // Couldn't reach it at all
        if (ex.StatusCode == SmtpStatusCode.GeneralFailure || inner.Contains("actively refused", StringComparison.OrdinalIgnoreCase) ||
            inner.Contains("No such host", StringComparison.OrdinalIgnoreCase))
            return $"Couldn't reach {settings.SmtpServer}:{settings.SmtpPort} ({inner}). Check the server name and that the port is open from this machine.";
        // The inner message is added only when it differs from the outer one, which avoids
        // repeating the same text.
        return "SMTP: " + ex.Message.Trim() + (inner != ex.Message ? " (" + inner + ")" : "");
    }
}
