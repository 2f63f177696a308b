using System.Diagnostics;
using System.Security.Principal;

using ExchangeCertManager.Models;

namespace ExchangeCertManager.Services;

/// <summary>
/// The check behind the headless mode, run on a schedule.
///
/// It gathers the same inventory the application shows, writes each run to the event log a
/// monitoring agent can pick up, and emails whatever is due a reminder. The value returned from here
/// is what the process exits with, so a task that's failing shows it too.
/// </summary>
public static class AlertRunner
{
    /// <summary>
    /// Returns the process exit code. It is 0 when nothing went wrong or alerts are disabled, and 1
    /// when there were problems or the send failed.
    /// </summary>
    public static async Task<int> RunAsync(IReadOnlyList<string> renewalProblems)
    {
        var settings = AlertSettings.Load();

        // Renewal failures go to the event log whether or not the alerts are enabled.
        foreach (var problem in renewalProblems)
        {
            AlertEventLog.Write(AlertEventLog.RenewalFailed, EventLogEntryType.Error, problem);
        }

        // When alerts are disabled this returns 0, even after logging renewal failures.
        if (!settings.Enabled)
        {
            return 0;
        }

        Log.Info("Checking certificate expiry for alerts");

        // With AlertRenewalFailures off, renewal failures reach only the event log, not the email
        // or the exit code.
        var problems = settings.AlertRenewalFailures
            ? renewalProblems.ToList()
            : [];

        var groups = new List<CertificateGroup>();
        // With no server, groups stays empty, so the run reports nothing watched and the saved
        // state is left alone.
        if (settings.ConnectServer.Length == 0)
        {
            problems.Add("Expiry alerts have no Exchange server to check. Open the Alerts page and save the "
                          + "settings while connected.");
        }
        else
        {
            try
            {
                using var session = await ExchangeSession.ConnectAsync(settings.ConnectServer);
                var service = new CertificateService(session);
                var servers = await service.GetServersAsync();
                var (loaded, inventoryProblems) = await service.GetInventoryAsync(servers);
                groups = loaded;
                foreach (var problem in inventoryProblems)
                {
                    // One unreadable server is reported, but the others are still checked.
                    problems.Add($"Couldn't read the certificates on {problem}, so they weren't checked.");
                }
            }
            catch (Exception ex)
            {
                problems.Add($"Couldn't check the certificates through {settings.ConnectServer} as {WindowsIdentity.GetCurrent().Name}: {ex.Message}");
            }
        }

        // The renewal failures were written to the log above already.
        foreach (var problem in problems.Where(p => !renewalProblems.Contains(p)))
        {
            // Contains compares the text, so an inventory problem worded exactly like a renewal
            // failure would be skipped too.
            AlertEventLog.Write(AlertEventLog.CheckFailed, EventLogEntryType.Error, problem);
        }

        // The watched list is worked out once, here, so the check, the message and the expiry events
        // all agree on what was being looked at.
        var rows = AlertService.Describe(groups, settings);
        var state = AlertService.LoadState();
        var (due, newState) = AlertService.Evaluate(groups, settings, state, DateTime.Now);

        // The events the monitoring watches for need to be there whether or not anything is due an
        // email on this run, so a healthy check still says what it looked at.
        var account = WindowsIdentity.GetCurrent().Name;
        AlertEventLog.Write(AlertEventLog.Checked, EventLogEntryType.Information,
            $"Certificate expiry check ran as {account}: {rows.Count} certificate(s) watched, "
            + $"{due.Count} due a reminder, {problems.Count} problem(s).");

        foreach (var row in due)
        {
            // Only a negative DaysLeft counts as expired, so a certificate with 0 days left is
            // still expiring.
            var expired = row.DaysLeft < 0;
            AlertEventLog.Write(expired ? AlertEventLog.CertificateExpired : AlertEventLog.CertificateExpiring,
                expired ? EventLogEntryType.Error : EventLogEntryType.Warning,
                $"{row.Name} {(expired ? "has expired" : "expires in " + row.DaysText)} ({row.Expires:d MMM yyyy}). "
                + $"Servers: {row.Servers}. Thumbprint {row.Thumbprint}.");
        }

        if (due.Count == 0 && problems.Count == 0)
        {
            Log.Info($"No certificate is due a reminder ({rows.Count} watched)");
            // State is only saved when an inventory was read, so a failed connection doesn't
            // replace it with an empty one.
            if (groups.Count > 0)
            {
                AlertService.SaveState(newState);
            }

            return 0;
        }

        // Without recipients the state is still saved, as it would be after a send.
        if (settings.Recipients.Count == 0)
        {
            Log.Warn("Expiry alerts have no recipients, so only the event log was written");
            if (groups.Count > 0)
            {
                AlertService.SaveState(newState);
            }

            // A problem still shows in the task's status even though nothing could be emailed.
            return problems.Count == 0 ? 0 : 1;
        }

        try
        {
            await AlertService.SendAsync(settings, AlertService.BuildMessage(due, problems, rows, settings));
            // Saved only after a successful send, so a failed send leaves the previous state for
            // the next run.
            if (groups.Count > 0)
            {
                AlertService.SaveState(newState);
            }

            AlertEventLog.Write(AlertEventLog.Sent, EventLogEntryType.Information,
                $"Expiry alert sent to {string.Join(", ", settings.Recipients)} "
                + $"({due.Count} certificate(s), {problems.Count} problem(s)).");
            // Even when the email went, a problem still makes the exit code 1.
            return problems.Count == 0 ? 0 : 1;
        }
        catch (Exception ex)
        {
            Log.Error("Couldn't send the expiry alert: " + ex.Message);
            AlertEventLog.Write(AlertEventLog.SendFailed, EventLogEntryType.Error,
                "Couldn't send the expiry alert: " + ex.Message);
            // The email is the point of the headless mode, so a host's task status should show it objecting.
            return 1;
        }
    }
}
