/*
 * Runs the certificate page. It collects domains, a contact email, target servers, services and a
 * challenge type, checks them, asks for confirmation, and then passes an AcmeRenewal to
 * AcmeDeployer.IssueAndDeployAsync inside State.RunAsync; only after that succeeds is the renewal
 * stored, if the user asked for that. ReloadRenewals rebuilds the list of stored renewals and the
 * scheduled task's status text whenever the page is shown or a task or renewal changes. Separate
 * commands save or remove a verified Cloudflare token, and register the daily renewal task under a
 * password account or a gMSA. Registering can first install a copy of the program in a fixed
 * location.
 */
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Principal;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;
using ExchangeCertManager.Views;

namespace ExchangeCertManager.ViewModels;

/// <summary>
/// Issue a certificate from Let's Encrypt with the HTTP or DNS challenge, install
/// it on the chosen servers, remember it for automatic renewal, and (optionally) register
/// the Scheduled Task that renews it daily.
/// </summary>
public sealed partial class AcmeViewModel : PageViewModel
{
    // ------------------------------------------------------------------------
    // Observable state — issue.

    public System.Collections.ObjectModel.ObservableCollection<AcmeServerRow> Servers { get; } = [];
    /// <summary>
    /// Rebuilt from AcmeService.LoadRenewals on every ReloadRenewals; the entry bound to
    /// SelectedRenewal is what RenewNow and DeleteRenewal act on.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<AcmeRenewal> Renewals { get; } = [];
    public ServiceSelection Services { get; } = new();

    /// <summary>
    /// Defaults to true, so a first run requests a test certificate; IssueAsync names the choice in
    /// its confirm text and copies it into the renewal.
    /// </summary>
    [ObservableProperty] private bool _staging = true;
    [ObservableProperty] private string _email;
    [ObservableProperty] private string _domainsText = "";
    [ObservableProperty] private bool _removeOld = true;
    /// <summary>
    /// Challenge is the one real value behind the three radio buttons; the notify list makes
    /// UseHttp, UseDns, UseCloudflare and CanRenewUnattended re-read whenever it changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(UseHttp), nameof(UseDns), nameof(UseCloudflare), nameof(CanRenewUnattended))]
    private AcmeChallengeType _challenge = AcmeChallengeType.Http01;
    [ObservableProperty]
    private string _taskUser;
    [ObservableProperty]
    private bool _useGmsa;

    /// <summary>Switching to a gMSA suggests the default gMSA name in this domain unless a gMSA (<c>…$</c>) is already entered.</summary>
    partial void OnUseGmsaChanged(bool value)
    {
        // UsePassword is computed as !UseGmsa, so it has no change notice of its own and must be
        // raised here.
        OnPropertyChanged(nameof(UsePassword));
        // Trailing spaces are ignored before checking for the gMSA '$', so "DOMAIN\svc$ " is kept,
        // while "DOMAIN\admin" is replaced with the default gMSA name.
        if (value && !TaskUser.TrimEnd().EndsWith('$'))
        {
            // The suggestion uses the signed-in user's domain, giving DOMAIN\gMSA_ExchCert$.
            TaskUser = Environment.UserDomainName + "\\" + DefaultGmsaName + "$";
        }
    }
    [ObservableProperty]
    private string _taskStatus = "";
    [ObservableProperty] private bool _saveForRenewal = true;
    [ObservableProperty] private string _cloudflareStatus = "";
    [ObservableProperty] private AcmeRenewal _selectedRenewal;

    /// <summary>The Cloudflare token as typed — write-only. The saved token is loaded only inside the renewal, never shown.</summary>
    public string CloudflareTokenInput { private get; set; } = "";

    /// <summary>The service account's password as typed — never kept or shown back. Only used to register the task.</summary>
    public string TaskPassword { private get; set; } = "";

    // ------------------------------------------------------------------------

    public AcmeViewModel(MainViewModel main) : base(main)
    {
        // Seeded from saved settings; IssueAsync writes the trimmed address back before each
        // order.
        _email = State.Settings.AcmeEmail;
        // The default task account is the current user as DOMAIN\name; ReloadRenewals replaces it
        // with the task's principal when the registered task runs as a gMSA.
        _taskUser = System.Environment.UserDomainName + "\\" + System.Environment.UserName;
        // Shows from the start whether a token is already stored.
        RefreshCloudflareStatus();
    }

    public override string Title => "Let's Encrypt";

    public override string Subtitle
        => "Issue a free certificate from Let's Encrypt, install it on your servers and renew it automatically." +
           " Port 80 must reach Exchange for the HTTP challenge; use DNS (Cloudflare can do it for you)" +
           " for wildcards or when port 80 isn't open.";

    // Radio buttons are one-way here: set the real value, the properties follow.
    public bool UseHttp { get => Challenge == AcmeChallengeType.Http01; set { if (value) Challenge = AcmeChallengeType.Http01; } }
    /// <summary>
    /// Setters ignore false because the radio group clears the other buttons itself; a true value
    /// sets Challenge, whose notifications refresh all three.
    /// </summary>
    public bool UseDns { get => Challenge == AcmeChallengeType.Dns01Manual; set { if (value) Challenge = AcmeChallengeType.Dns01Manual; } }
    public bool UseCloudflare { get => Challenge == AcmeChallengeType.Dns01Cloudflare; set { if (value) Challenge = AcmeChallengeType.Dns01Cloudflare; } }

    /// <summary>
    /// Both DNS variants count here, which lifts the wildcard ban and the web root check in
    /// IssueAsync.
    /// </summary>
    private bool IsDns => Challenge != AcmeChallengeType.Http01;

    /// <summary>Manual DNS certificates can't renew without a person, so don't present them as renewable.</summary>
    public bool CanRenewUnattended => Challenge != AcmeChallengeType.Dns01Manual;

    /// <summary>
    /// Raised only after a token passed VerifyAsync and SaveToken returned.
    /// </summary>
    public event EventHandler CloudflareTokenSaved;

    private void RefreshCloudflareStatus()
        => CloudflareStatus = CloudflareDns.HasToken
            ? "A Cloudflare token is saved on this machine (encrypted; Administrators and SYSTEM only)."
            : "No Cloudflare token saved yet.";

    [RelayCommand]
    private async Task SaveCloudflareTokenAsync()
    {
        if (State.IsDemo) { AppState.Inform("Nothing is saved in demo mode."); return; }
        // Trimming drops whitespace or newlines that come along when a token is pasted.
        string token = CloudflareTokenInput.Trim();
        if (token.Length == 0) { AppState.Inform("Paste the Cloudflare API token first."); return; }

        // Check it before keeping it, so a mistake is caught now rather than at renewal.
        try
        {
            CloudflareStatus = "Checking the token with Cloudflare…";
            // VerifyAsync yields the zones the token can see; if it throws, SaveToken is never
            // reached, so any token already stored stays untouched.
            IReadOnlyList<string> zones = await new CloudflareDns(token).VerifyAsync();
            CloudflareDns.SaveToken(token);
            // Listeners hear of the token only once it is stored.
            CloudflareTokenSaved?.Invoke(this, EventArgs.Empty);
            // A valid token that sees zero zones is still saved, but the status tells the user to
            // check its DNS edit permission.
            CloudflareStatus = zones.Count > 0
                ? $"Token saved. It can edit: {string.Join(", ", zones)}."
                : "Token saved, but it can't see any zones yet. Check it has Zone > DNS > Edit on your zone.";
        }
        catch (Exception ex)
        {
            // The error text goes into the status line, so the user sees why the token was
            // rejected without a dialog.
            CloudflareStatus = "The token wasn't saved: " + ex.Message;
            Log.Warn("Cloudflare token check failed: " + ex.Message);
        }
    }

    [RelayCommand]
    private void RemoveCloudflareToken()
    {
        // With no stored token there is nothing to confirm or delete.
        if (!CloudflareDns.HasToken) return;
        if (!AppState.Confirm("Remove the saved Cloudflare token? Renewals that use Cloudflare will fail until you add one again.")) return;
        CloudflareDns.DeleteToken();
        // Re-reads HasToken, so the status matches what is actually stored.
        RefreshCloudflareStatus();
    }

    // ------------------------------------------------------------------------

    public override void OnShown()
    {
        // Rows are rebuilt only when the count differs, so ticked servers and typed web roots
        // survive switching pages; a server list of the same length keeps the existing rows.
        if (Servers.Count != State.Servers.Count)
        {
            Servers.Clear();
            foreach (ExchangeServerInfo server in State.Servers) Servers.Add(new AcmeServerRow(server));
        }
        // Renewals and task status are refreshed on every visit, since the scheduled task may have
        // run in the meantime.
        ReloadRenewals();
    }

    private void ReloadRenewals()
    {
        Renewals.Clear();
        foreach (AcmeRenewal renewal in AcmeService.LoadRenewals()) Renewals.Add(renewal);

        // A null result means no task is registered, so no run times are shown.
        RenewalTaskInfo task = RenewalTask.Info();
        if (task == null) { TaskStatus = "No renewal task is registered yet."; return; }

        // The "g" format gives a short date and time in the current culture; a task that never ran
        // gets its own sentence.
        string last = task.LastRun is { } l ? $"Last run {l:g}: {RenewalTask.ResultText(task.LastResult)}." : "It hasn't run yet.";
        string next = task.NextRun is { } n ? $" Next run {n:g}." : "";
        TaskStatus = $"The daily renewal task runs as {task.Principal}{(task.IsGmsa ? " (gMSA)" : "")} and renews anything within " +
                     $"{RenewalRunner.RenewWithinDays} days of expiry. {last}{next}";
        // Only a gMSA task is copied back into the form; for a password task the typed user stays.
        // Setting UseGmsa may first suggest the default name, which the next line then overwrites
        // with the real principal.
        if (task.IsGmsa)
        {
            UseGmsa = true;
            TaskUser = task.Principal;
        }
    }

    // ------------------------------------------------------------------------
    // Issue.

    public bool UsePassword { get => !UseGmsa; set => UseGmsa = !value; }

    [RelayCommand]
    private void RunTaskNow()
    {
        // Demo mode never starts the task.
        if (State.IsDemo) { AppState.Inform("Nothing runs in demo mode."); return; }
        if (!RenewalTask.Exists()) { AppState.Inform("Register the task first."); return; }
        if (!AppState.Confirm(
            "Run the renewal task now, as its own account? It checks everything a renewal " +
            "needs (it connects to Exchange, reads the certificates and tests the Cloudflare " +
            "token) and only renews certificates that are due. The result appears in the " +
            "Last result column in a minute or so.")) return;
        // A failure to start is reported, and the status polling below is then skipped.
        try { RenewalTask.RunNow(); }
        catch (Exception ex) { AppState.Inform("Couldn't start the task: " + ex.Message); return; }
        // Not awaited: the command returns at once while the polling continues on the UI context.
        RefreshTaskStatusLaterAsync();
    }

    /// <summary>
    /// Shortens the wait by refreshing a few times while the task runs, rather than
    /// making you guess when to look.
    /// </summary>
    private async Task RefreshTaskStatusLaterAsync()
    {
        // Up to 12 rounds of 10 seconds, so at most two minutes of polling.
        for (int i = 0; i < 12; i++)
        {
            await Task.Delay(TimeSpan.FromSeconds(10));
            // Each round reloads the list and status, so the Last result text updates while the
            // user watches.
            ReloadRenewals();
            // Example: a task that finishes after 25 seconds is seen as not running at the
            // 30-second check, so polling stops after three reloads; while Info is null the loop
            // keeps going.
            var info = RenewalTask.Info();
            // Stop as soon as the task is no longer running, rather than spinning for the full two minutes.
            if (info is not null && info.State != "Running") break;
        }
    }

    [RelayCommand]
    private void RefreshTask() => ReloadRenewals();

    /// <summary>
    /// Offered as the default name in the creation dialog and used when switching the form to a
    /// gMSA.
    /// </summary>
    public const string DefaultGmsaName = "gMSA_ExchCert";

    // ------------------------------------------------------------------------
    [RelayCommand]
    private async Task CreateGmsaAsync()
    {
        if (State.IsDemo) { AppState.Inform("Nothing is created in demo mode."); return; }
        // A null result means the dialog was cancelled.
        GmsaSetupOptions options = CreateGmsaDialog.Show(DefaultGmsaName);
        if (options == null) return;

        GmsaSetupResult result = null;
        // The worker fills result through the closure; when done is false or no result came back,
        // the form is left as it was.
        bool done = await State.RunAsync("Setting up the gMSA " + options.Name, async () =>
        {
            result = await GmsaSetupService.RunAsync(State.Session, options, new Progress<string>(State.SetBusyText));
        });
        if (!done || result == null) return;

        // An empty Account means no account to adopt, so the form keeps its current user.
        if (result.Account.Length > 0)
        {
            UseGmsa = true;
            TaskUser = result.Account;
        }
        // The outcome goes to the log as success or warning, and the same message is shown to the
        // user.
        if (result.Ready) Log.Success(result.Message); else Log.Warn(result.Message);
        AppState.Inform(result.Ready
            ? result.Message + "\n\nNow click Register task, then Run task now to check it."
            : result.Message);
    }

    [RelayCommand]
    private Task SuggestAsync() => State.RunAsync(
        "Reading the configured URLs",
        async () =>
        {
            // Uses the first ticked server, or else the first known server; with no servers at all
            // the command quietly does nothing.
            string serverName = Servers.FirstOrDefault(s => s.IsSelected)?.Name ?? State.Servers.FirstOrDefault()?.Name;
            if (serverName is null) return;

            // Let's Encrypt can't issue for internal names, so leave them out.
            List<string> names = (await SuggestNamesAsync(serverName))
                .Where(n => !n.EndsWith(".local") && !n.EndsWith(".lan") && !n.EndsWith(".internal") && !n.EndsWith(".corp"))
                .ToList();
            // The common name is chosen only from the names left after the filter.
            string commonName = PageViewModel.PickCommonName(names);

            // The common name goes first; OrderBy is stable, so the rest keep their order.
            // Example: [mail.x.com, autodiscover.x.com] with common name autodiscover.x.com
            // becomes autodiscover, then mail.
            DomainsText = string.Join(Environment.NewLine, names.OrderBy(n => n == commonName ? 0 : 1));
        });

    /// <summary>
    /// Ask Let's Encrypt for a certificate, prove control of the domain with the chosen
    /// challenge, install the result, and — if asked — remember it for automatic renewal.
    /// </summary>
    [RelayCommand]
    private async Task IssueAsync()
    {
        // Validate up front, so a mistake costs a sentence and not a half-finished order.
        List<string> domains = SplitNames(DomainsText);
        // Only ticked rows take part in the checks and in the install.
        List<AcmeServerRow> servers = Servers.Where(s => s.IsSelected).ToList();
        List<string> deployServices = Services.Selected();
        // The checks run in order and the first failure ends the command with one message.
        if (domains.Count == 0) { AppState.Inform("Add the names the certificate should cover."); return; }
        string nameProblem = ValidateNames(domains, allowWildcard: true);
        if (nameProblem != null) { AppState.Inform(nameProblem); return; }
        // InternalNameWarning returns text only when there is a problem, which the pattern binds
        // and shows.
        if (InternalNameWarning(domains) is string internalNameProblem) { AppState.Inform(internalNameProblem); return; }
        // The only email check is the presence of '@'.
        if (!Email.Contains('@')) { AppState.Inform("Let's Encrypt needs a contact email for expiry notices."); return; }
        if (servers.Count == 0) { AppState.Inform("Pick at least one server to install it on."); return; }
        // Example: "*.example.com" with the HTTP challenge stops here, because wildcards need a
        // DNS proof.
        if (!IsDns && domains.Any(d => d.StartsWith("*."))) { AppState.Inform("Wildcard names need the DNS challenge."); return; }
        // The HTTP challenge writes into each server's web root, so a blank one on any ticked
        // server blocks the order; DNS challenges skip this check.
        if (!IsDns && servers.Any(r => string.IsNullOrWhiteSpace(r.Webroot)))
        {
            AppState.Inform("Every server needs a web root for the HTTP challenge.");
            return;
        }
        // Cloudflare needs a stored token; text typed in the input box but not saved does not
        // count.
        if (UseCloudflare && !CloudflareDns.HasToken)
        {
            AppState.Inform("Save a Cloudflare API token under 3 Validation first.");
            return;
        }

        // Only this label changes with Staging; the flag itself travels in the renewal.
        string kind = Staging ? "STAGING (test certificate, not trusted by browsers)" : "PRODUCTION";
        if (!AppState.Confirm(
            $"Request a {kind} certificate for:\n{string.Join("\n", domains)}\n\n" +
            $"Install on {string.Join(", ", servers.Select(r => r.Name))} and assign " +
            $"{(deployServices.Count == 0 ? "no services" : string.Join(", ", deployServices))}?",
            "Let's Encrypt"))
            return;

        // The renewal describes this order and is what gets saved for renewal. LastThumbprint is
        // taken from a saved renewal with the same names in any order and any case, e.g. saved
        // [b.com, a.com] matches typed [A.com, b.com].
        AcmeRenewal renewal = new()
        {
            Domains = domains,
            Email = Email.Trim(),
            Staging = Staging,
            ConnectServer = State.Session?.ConnectedServer ?? "",
            Servers = servers.Select(r => r.Name).ToList(),
            Webroots = servers.ToDictionary(r => r.Name, r => r.Webroot.Trim()),
            Services = deployServices,
            RemoveOldCertificate = RemoveOld,
            Challenge = Challenge,
            // Lets the scheduled task spot a renewed certificate it has already deployed.
            LastThumbprint = AcmeService.LoadRenewals().FirstOrDefault(r => r.Domains.OrderBy(d => d).SequenceEqual(domains.OrderBy(d => d), StringComparer.OrdinalIgnoreCase))?.LastThumbprint,
        };
        // The email is stored before the order, so it is kept even if issuing fails.
        State.Settings.AcmeEmail = renewal.Email;
        State.Settings.Save();

        // Lets the engine show DNS records and wait for the user, which the manual DNS challenge
        // needs.
        AcmeService acme = new() { ConfirmDnsRecords = ShowDnsRecordsAsync };
        bool done = await State.RunAsync("Talking to Let's Encrypt", async () =>
        {
            Progress<string> p = new(State.SetBusyText);
            // Progress messages go to the busy text while the work runs off the UI thread.
            await AcmeDeployer.IssueAndDeployAsync(State.Certs, acme, renewal, Challenge, p);

            // Only afterwards: a certificate that didn't deploy mustn't be 'renewed' later.
            if (SaveForRenewal && CanRenewUnattended) AcmeService.SaveRenewal(renewal);
            // The refresh loads the newly installed certificate into the shared state.
            State.SetBusyText("Refreshing");
            await State.RefreshAsync();
        });
        if (done)
        {
            // Shows a renewal that was just saved.
            ReloadRenewals();
            // Notes are picked in order: staging, then saved for renewal, then manual DNS; HTTP or
            // Cloudflare with saving turned off gets no note.
            string note = Staging ? "That was a staging certificate. Untick Staging and run it again for a trusted one."
                : SaveForRenewal && CanRenewUnattended ? "Saved for automatic renewal. Register the daily task below if you haven't already."
                : UseDns ? "Manual DNS certificates can't renew unattended, so put a reminder in for 60 days (or use Cloudflare)."
                : "";
            AppState.Inform("Certificate installed. " + note);
        }
    }

    /// <summary>Runs the engine's confirm-with-user step on the UI thread from a worker.</summary>
    private static Task ShowDnsRecordsAsync(IReadOnlyList<(string Name, string Value)> records)
    {
        // Dispatcher.Invoke blocks the worker until the window closes, because the window must be
        // built on the UI thread.
        bool confirmed = System.Windows.Application.Current.Dispatcher.Invoke(() => DnsRecordsWindow.Show(records));
        // Declining throws OperationCanceledException, which ends the issue or renewal inside
        // State.RunAsync.
        if (!confirmed) throw new OperationCanceledException();
        return Task.CompletedTask;
    }

    // ------------------------------------------------------------------------
    // The scheduled task.

    [RelayCommand]
    private void RegisterTask()
    {
        if (State.IsDemo) { AppState.Inform("Nothing is registered in demo mode."); return; }
        // A blank account name is refused before anything is resolved or registered.
        if (string.IsNullOrWhiteSpace(TaskUser)) { AppState.Inform("Enter the account the task should run as (DOMAIN\\name, or DOMAIN\\name$ for a gMSA)."); return; }
        // A gMSA has no password; any other account needs one to register the task.
        if (!UseGmsa && TaskPassword.Length == 0)
        {
            AppState.Inform("Enter the account's password. It needs the Exchange certificate role and local admin on this machine. Or use a gMSA, which has no password to enter.");
            return;
        }

        // Trimmed, so stray spaces do not reach AD or the task.
        string user = TaskUser.Trim();
        if (UseGmsa)
        {
            try
            {
                // If the gMSA cannot be resolved, its message is shown and nothing is registered.
                string resolved = RenewalTask.ResolveGmsa(user);
                // Compares with a trailing '$' added, so "DOMAIN\svc" resolving to "DOMAIN\svc$"
                // is not logged; only a different form from AD is noted.
                if (!resolved.Equals(user.EndsWith('$') ? user : user + "$", StringComparison.OrdinalIgnoreCase))
                    Log.Info($"gMSA {user} is {resolved} in AD");
                user = resolved;
                TaskUser = resolved;   // so the page shows what this machine resolved it to
            }
            catch (Exception ex)
            {
                AppState.Inform(ex.Message);
                return;
            }

            // Lists what the gMSA needs before it can run; declining ends the command before any
            // install.
            if (!AppState.Confirm(
                $"Register the task to run as the gMSA {user}?\n\n" +
                "Before it can run, the gMSA needs:\n" +
                $"• this computer allowed to retrieve its password (PrincipalsAllowedToRetrieveManagedPassword), and Install-ADServiceAccount run here\n" +
                "• local Administrators on this computer (and on the Exchange servers for HTTP validation, which writes to their web roots)\n" +
                "• membership of an Exchange role group with the Exchange Server Certificates and View-Only Configuration roles\n\n" +
                "Use 'Run task now' afterwards to check it works.")) return;
        }

        // Register a stable path, not the one we were launched from — a task that runs
        // D:\DL\…\ExchangeCertManager.exe breaks as soon as someone moves or deletes
        // that folder. Offered rather than imposed.
        string program;
        // An installed copy already runs from a stable location, so its own path is used.
        if (InstallService.IsRunningInstalledCopy) program = Environment.ProcessPath;
        else
        {
            MessageBoxResult choice = MessageBox.Show(Application.Current.MainWindow,
                "The renewal task should run a copy that won't be moved or deleted.\n\n" +
                $"Install this version to {AppPaths.InstallDirectory} (with a Start menu shortcut) and run the task from there? Recommended.\n\n" +
                $"Yes: install and use the installed copy\nNo: run it from {Environment.ProcessPath}\nCancel: don't register",
                "Exchange Certificate Manager", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
            // Cancel aborts before anything is installed or registered.
            if (choice == MessageBoxResult.Cancel) return;
            // Yes registers whatever path Install returns; No keeps the current executable's path.
            try { program = choice == MessageBoxResult.Yes ? InstallService.Install() : Environment.ProcessPath; }
            catch (Exception ex) { AppState.Inform("Couldn't install: " + ex.Message); return; }
        }

        try
        {
            // A gMSA is registered with a null password; a password account's password is passed
            // as a SecureString.
            RenewalTask.Register(user, UseGmsa ? null : CertificateService.ToSecure(TaskPassword), program);
            // Reloading shows the new task's principal and schedule.
            ReloadRenewals();
        }
        catch (Exception ex)
        {
            // A failure is both logged and shown to the user.
            Log.Error("Couldn't register the task: " + ex.Message);
            AppState.Inform("Couldn't register the task: " + ex.Message);
        }
    }

    // ------------------------------------------------------------------------
    // Saved renewals.

    [RelayCommand]
    private async Task RenewNowAsync()
    {
        // Copied once, so a change of selection while the work runs does not affect it.
        AcmeRenewal renewal = SelectedRenewal;
        if (renewal == null) return;
        // This renewal is forced, whether or not the certificate is due.
        if (!AppState.Confirm($"Renew {renewal.DomainsText} now, even if it isn't due?")) return;

        bool done = await State.RunAsync("Renewing", async () =>
        {
            Progress<string> p = new(State.SetBusyText);
            AcmeService acme = new() { ConfirmDnsRecords = ShowDnsRecordsAsync };
            // Uses the saved challenge, not the one picked in the form above.
            await AcmeDeployer.IssueAndDeployAsync(State.Certs, acme, renewal, renewal.Challenge, p);
            // Written back only after a successful deploy, as in IssueAsync.
            AcmeService.SaveRenewal(renewal);
            await State.RefreshAsync();
        });
        // Reloads only on success, so a failed renewal leaves the list as it was.
        if (done) ReloadRenewals();
    }

    [RelayCommand]
    private void DeleteRenewal()
    {
        AcmeRenewal renewal = SelectedRenewal;
        if (renewal == null) return;
        // Only the saved renewal record is dropped; the installed certificate is not removed.
        if (!AppState.Confirm($"Stop renewing {renewal.DomainsText}? The installed certificate stays where it is.")) return;

        // The forSave list is the one written back below.
        List<AcmeRenewal> all = AcmeService.LoadRenewals(forSave: true);
        // Matching is by Id, so other renewals for the same names stay.
        all.RemoveAll(r => r.Id == renewal.Id);
        AcmeService.SaveRenewals(all);
        Log.Info("Removed renewal for " + renewal.DomainsText);
        // Reloading also refreshes the task status line.
        ReloadRenewals();
    }
}
