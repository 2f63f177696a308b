/*
 * Runs the certificate health checks through State.Health and shows the results in Items, with a
 * summary that counts errors and warnings. Each result's optional Fix goes through FixAsync, which
 * switches on its kind. Three kinds run their work through State.RunAsync after a confirmation or
 * dialog. The deploy kind hands the matching certificate to the Deploy page instead. After a
 * repair that did something, the checks run again, unless the app is still busy.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;
using ExchangeCertManager.Views;

namespace ExchangeCertManager.ViewModels;

public sealed partial class HealthViewModel : PageViewModel
{
    public HealthViewModel(MainViewModel main) : base(main) { }

    public override string Title => "Health check";
    public override string Subtitle => "Expiry, the Exchange Auth certificate, SAN coverage of your configured URLs, connectors pinned to old certificates, and clean-up candidates.";

    public ObservableCollection<HealthItem> Items { get; } = new();

    [ObservableProperty] private string _summary = "Run the checks to see how your certificates look.";
    [ObservableProperty] private DateTime? _lastRun;

    public override void OnShown()
    {
        // LastRun is only set at the end of a finished run, so the page runs the checks by itself
        // on its first showing and tries again on later showings until a run completes.
        if (LastRun == null && State.IsConnected && !State.IsBusy)
        {
            RunCommand.Execute(null);
        }
    }

    [RelayCommand]
    private async Task RunAsync()
    {
        await State.RunAsync("Running health checks", async () =>
        {
            // The Progress object raises each report on the synchronization context captured here,
            // so busy-text updates from the check service reach the page's thread.
            var progress = new Progress<string>(State.SetBusyText);
            var items = await State.Health.RunAsync(State.Servers.ToList(), progress);
            // The list is only cleared once the new results are in, so the previous results stay
            // visible while the checks run.
            Items.Clear();
            foreach (var i in items) Items.Add(i);
            int problems = items.Count(i => i.Severity == HealthSeverity.Error);
            int warnings = items.Count(i => i.Severity == HealthSeverity.Warning);
            // Items of any other severity are not counted; for example, 2 errors and 1 warning
            // give "2 problem(s) to fix and 1 warning(s).".
            Summary = problems + warnings == 0
                ? "All good."
                : $"{problems} problem(s) to fix and {warnings} warning(s).";
            LastRun = DateTime.Now;
        });
    }

    /// <summary>
    /// Runs the repair behind a health item's button: clears the previous Auth certificate, renews it,
    /// opens Deploy for the missing one, or repoints a connector. The actual work
    /// lives in FixService; this just dispatches, and re-runs the checks when there's something to show.
    /// </summary>
    [RelayCommand]
    private async Task FixAsync(HealthItem item)
    {
        // A null item gives a null fix, so the command also returns early on a null parameter.
        var fix = item?.Fix;
        if (fix == null || !State.RequireLive()) return;
        var all = State.Servers.ToList();
        var progress = new Progress<string>(State.SetBusyText);

        switch (fix.Kind)
        {
            case HealthFixKind.ClearPreviousAuthCertificate:
                if (!AppState.Confirm("Clear the previous Auth certificate from the Auth configuration and recycle the OWA and ECP app pools on every server?\n\nDo this once the new certificate has been active for a while.",
                        "Clear previous Auth certificate"))
                    return;
                await State.RunAsync("Clearing the previous Auth certificate",
                    () => State.Fixes.ClearPreviousAuthCertificateAsync(all, progress));
                break;

            case HealthFixKind.DeployAuthCertificate:
                // Thumbprints are matched without regard to case against the inventory, which
                // holds only what the last Certificates refresh loaded.
                var cert = State.Inventory.FirstOrDefault(g => g.Thumbprint.Equals(fix.Thumbprint, StringComparison.OrdinalIgnoreCase));
                if (cert == null) { AppState.Inform("Refresh the Certificates page first."); return; }
                Main.Deploy.Prefill(cert);
                Main.Navigate("deploy");
                // This returns rather than breaking, so leaving for the Deploy page does not
                // re-run the checks.
                return;

            case HealthFixKind.UpdateConnectorCertificate:
                if (!await UpdateConnectorAsync(fix, all, progress)) return;
                break;

            case HealthFixKind.RenewAuthCertificate:
                if (!await RenewAuthAsync(fix, item, all, progress)) return;
                break;
        }

        // Look again, unless something is still busy.
        if (!State.IsBusy) RunCommand.Execute(null);
    }

    /// <summary>
    /// Picks a certificate for the connector, asks for confirmation and points the connector at it.
    /// Returns false when nothing was done.
    /// </summary>
    private async Task<bool> UpdateConnectorAsync(HealthFix fix, List<ExchangeServerInfo> all, IProgress<string> progress)
    {
        var cert = FixService.PickConnectorCertificate(State.Inventory, fix);
        if (cert == null)
        {
            AppState.Inform($"There's no valid CA-issued certificate on {string.Join(", ", fix.Servers)} to point it at. Install the new certificate there first (Complete request, Import PFX or Deploy).");
            return false;
        }

        // Takes the text after the last "<S>" marker as the old subject, so "<I>issuer<S>CN=old"
        // gives "CN=old". Text without the marker is used whole, and a null name gives an empty
        // string.
        var oldSubject = fix.OldTlsName?.Split("<S>", StringSplitOptions.None).Last() ?? "";
        // Only the common names are compared, ignoring case, so other changes in the subject do
        // not count.
        bool subjectChanges = !CertificateGroup.SubjectCn(cert.Subject).Equals(CertificateGroup.SubjectCn(oldSubject), StringComparison.OrdinalIgnoreCase);
        // Only Send connectors get the Exchange Online note, and only when the common name
        // changes.
        string onlineNote = fix.ConnectorType == "Send" && subjectChanges
            ? "\n\nThe subject name changes, so Exchange Online's inbound connector (TlsSenderCertificateName) needs updating too: the Hybrid Configuration Wizard does both."
            : "";

        // A null connector type gives an empty word in the prompt.
        string kind = fix.ConnectorType?.ToLowerInvariant() ?? "";
        if (!AppState.Confirm(
                $"Point {kind} connector '{fix.ConnectorName}' at:\n\n{cert.CommonName}\nIssued by {cert.IssuerShort}, valid to {cert.NotAfter:d}\nThumbprint {cert.Thumbprint}\n\n" +
                $"TlsCertificateName becomes:\n{FixService.TlsNameFor(cert)}{onlineNote}",
                "Update connector")) return false;

        await State.RunAsync("Updating the connector", () => State.Fixes.UpdateConnectorAsync(fix, cert));
        // This returns true whether or not the update succeeded, so FixAsync still re-runs the
        // checks.
        return true;
    }

    /// <summary>
    /// Asks which server renews the Auth certificate and whether it becomes active straight away,
    /// then renews it and refreshes. Returns false when the dialog was cancelled.
    /// </summary>
    private async Task<bool> RenewAuthAsync(HealthFix fix, HealthItem item, List<ExchangeServerInfo> all, IProgress<string> progress)
    {
        // The title prefix is matched with ordinal, case-sensitive comparison.
        bool urgent = item.Severity == HealthSeverity.Error || item.Title.StartsWith("No Exchange Auth", StringComparison.Ordinal);
        var choice = AuthRenewDialog.Show(all.Select(s => s.Name).ToList(), urgent);
        // A null choice means the dialog was cancelled.
        if (choice == null) return false;
        var (server, immediate) = choice.Value;

        // The lambda sets the new thumbprint, which stays null if renewal fails before returning
        // one.
        string? thumb = null;
        bool done = await State.RunAsync("Renewing the Auth certificate", async () =>
        {
            thumb = await State.Fixes.RenewAuthCertificateAsync(server, all, immediate, progress);
            await State.RefreshAsync();
        });

        // A run that did not complete still returns true, so the caller re-runs the checks, but no
        // message is shown.
        if (!done) return true;

        // The activation time is the current time plus StagingDelay at the moment the message is
        // built, shown in local time.
        string msg = immediate
            ? $"The new Auth certificate ({thumb}) is active. If you're hybrid, run the Hybrid Configuration Wizard again."
            : $"The new Auth certificate ({thumb}) is staged and becomes active on its own from {DateTime.Now.Add(FixService.StagingDelay):dddd d MMM HH:mm}. " +
              "Afterwards, come back to the Health check to clear the previous one, and re-run the Hybrid Configuration Wizard if you're hybrid.";
        AppState.Inform(msg);
        return true;
    }
}
