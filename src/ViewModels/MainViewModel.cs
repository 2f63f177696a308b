/*
 * Shell view model that creates one instance of every page view model, tracks which page is
 * current and runs the log, install, help-link and self-update commands. Each page receives this
 * instance in its constructor, and every page switch goes through Navigate, which sets CurrentPage
 * and so triggers OnCurrentPageChanged to refresh the page flags and call the new page's OnShown.
 * Connection status and busy state live in the shared AppState.Current, whose IsConnected change
 * is re-raised here. Updates run in order: check, set AvailableUpdate, ask, download with a
 * splash, then restart and shut down.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using ExchangeCertManager.Services;
using ExchangeCertManager.Views;

namespace ExchangeCertManager.ViewModels
{
    /// <summary>
    /// The application shell: owns every page and the menu/log commands.
    /// </summary>
    public sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Pages are built before CurrentPage is set so that the page selection always points at an
        /// existing instance.
        /// </summary>
        public MainViewModel()
        {
            Connect = new ConnectViewModel(this);
            Inventory = new InventoryViewModel(this);
            Request = new RequestViewModel(this);
            Complete = new CompleteViewModel(this);
            Import = new ImportViewModel(this);
            Deploy = new DeployViewModel(this);
            Acme = new AcmeViewModel(this);
            Health = new HealthViewModel(this);
            Urls = new UrlsViewModel(this);
            DomainsPage = new DomainsViewModel(this);
            Alerts = new AlertsViewModel(this);

            // Assigning the backing field bypasses the generated setter, so OnCurrentPageChanged
            // does not run for the first page and Connect's OnShown is not called from here at
            // startup.
            _currentPage = Connect;

            // IsConnected only reads through to AppState, so without this forwarding, bindings on
            // this object would not refresh when the connection changes.
            State.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(AppState.IsConnected))
                    OnPropertyChanged(nameof(IsConnected));
            };
        }

        /// <summary>
        /// Every access returns the shared AppState.Current rather than a per-window copy.
        /// </summary>
        public AppState State => AppState.Current;

        /// <summary>
        /// Exposes the log's own collection, so ClearLog and anything that appends to Log.Entries
        /// change what the bound list shows.
        /// </summary>
        public ObservableCollection<LogEntry> LogEntries => Log.Entries;
        public bool IsConnected => State.IsConnected;

        // ---- Pages -------------------------------------------------------

        public ConnectViewModel Connect { get; }
        public InventoryViewModel Inventory { get; }
        public RequestViewModel Request { get; }
        public CompleteViewModel Complete { get; }
        public ImportViewModel Import { get; }
        public DeployViewModel Deploy { get; }
        public AcmeViewModel Acme { get; }
        public HealthViewModel Health { get; }
        public UrlsViewModel Urls { get; }
        public DomainsViewModel DomainsPage { get; }
        public AlertsViewModel Alerts { get; }

        /// <summary>
        /// A null value means no newer version is known, and UpdateButtonText is then empty.
        /// </summary>
        [ObservableProperty]
        private UpdateInfo? _availableUpdate;

        /// <summary>
        /// UpdateButtonText is computed from AvailableUpdate, so it needs its own change
        /// notification whenever the update changes.
        /// </summary>
        partial void OnAvailableUpdateChanged(UpdateInfo? value)
            => OnPropertyChanged(nameof(UpdateButtonText));

        public string VersionText => "v" + UpdateService.CurrentText;
        public string UpdateButtonText =>
            AvailableUpdate is { } u ? "Update to " + u.Version : "";

        /// <summary>
        /// The generated setter calls OnCurrentPageChanged only when the new page differs from the
        /// current one.
        /// </summary>
        [ObservableProperty]
        private PageViewModel _currentPage;

        /// <summary>
        /// Each IsXxxPage flag is true only for the page whose instance is CurrentPage; writing
        /// true navigates, and writing false is ignored, so clearing one flag never leaves no page
        /// selected.
        /// </summary>
        public bool IsConnectPage
        {
            get => CurrentPage == Connect;
            set { if (value) Navigate("connect"); }
        }

        public bool IsInventoryPage
        {
            get => CurrentPage == Inventory;
            set { if (value) Navigate("inventory"); }
        }

        public bool IsRequestPage
        {
            get => CurrentPage == Request;
            set { if (value) Navigate("request"); }
        }

        public bool IsCompletePage
        {
            get => CurrentPage == Complete;
            set { if (value) Navigate("complete"); }
        }

        public bool IsImportPage
        {
            get => CurrentPage == Import;
            set { if (value) Navigate("import"); }
        }

        public bool IsDeployPage
        {
            get => CurrentPage == Deploy;
            set { if (value) Navigate("deploy"); }
        }

        public bool IsAcmePage
        {
            get => CurrentPage == Acme;
            set { if (value) Navigate("acme"); }
        }

        public bool IsHealthPage
        {
            get => CurrentPage == Health;
            set { if (value) Navigate("health"); }
        }

        public bool IsUrlsPage
        {
            get => CurrentPage == Urls;
            set { if (value) Navigate("urls"); }
        }

        public bool IsDomainsPage
        {
            get => CurrentPage == DomainsPage;
            set { if (value) Navigate("domains"); }
        }

        public bool IsAlertsPage
        {
            get => CurrentPage == Alerts;
            set { if (value) Navigate("alerts"); }
        }

        /// <summary>
        /// Runs after every actual page change, whether it came from Navigate or from writing a
        /// page flag.
        /// </summary>
        partial void OnCurrentPageChanged(PageViewModel value)
        {
            // All eleven flags are raised because both the page that was left and the page that
            // was entered change state, and raising all of them is simpler than working out which
            // two.
            foreach (var p in new[] {
                nameof(IsConnectPage), nameof(IsInventoryPage), nameof(IsRequestPage),
                nameof(IsCompletePage), nameof(IsImportPage), nameof(IsDeployPage),
                nameof(IsAcmePage), nameof(IsHealthPage), nameof(IsUrlsPage),
                nameof(IsDomainsPage), nameof(IsAlertsPage) })
                OnPropertyChanged(p);

            // Lets the page refresh itself each time it becomes visible.
            value.OnShown();
        }

        public void Navigate(string page)
        {
            // Matching is exact and case-sensitive, and any unknown key, for example "Inventory"
            // or an empty string, falls back to the Connect page.
            CurrentPage = page switch
            {
                "inventory" => Inventory,
                "request" => Request,
                "complete" => Complete,
                "import" => Import,
                "deploy" => Deploy,
                "acme" => Acme,
                "health" => Health,
                "urls" => Urls,
                "domains" => DomainsPage,
                "alerts" => Alerts,
                _ => Connect
            };
        }

        // ---- Log ----------------------------------------------------------

        [ObservableProperty]
        private bool _showLog = true;

        /// <summary>
        /// Clears only the entries in memory; the log directory opened below is left untouched.
        /// </summary>
        [RelayCommand]
        private void ClearLog() => Log.Entries.Clear();

        [RelayCommand]
        private void OpenLogFolder()
        {
            // Creating the folder first means Explorer always has a folder to open, even before
            // anything has been written; the call does nothing if it already exists.
            Directory.CreateDirectory(Log.LogDirectory);
            Process.Start(new ProcessStartInfo("explorer.exe", Log.LogDirectory)
            {
                UseShellExecute = true
            });
        }

        [RelayCommand]
        private void ToggleLog() => ShowLog = !ShowLog;

        // ---- Install --------------------------------------------------------

        public bool CanInstall => !InstallService.IsRunningInstalledCopy;

        [RelayCommand]
        private void Install()
        {
            // Demo mode stops here, before the confirmation, so nothing on disk is touched.
            if (State.IsDemo) { AppState.Inform("Nothing is installed in demo mode."); return; }

            if (!AppState.Confirm(
                "Install Exchange Certificate Manager for everyone on this server?\n\n" +
                $"The EXE is copied to {AppPaths.InstallDirectory} and a Start menu shortcut is added. " +
                $"Its data stays in {AppPaths.ProgramData}, and the renewal task runs the installed copy.",
                "Please confirm"))
                return;

            try
            {
                // A failure here, or when starting the installed copy below, lands in the catch
                // and leaves this copy running.
                InstallService.Install();

                // Shutdown happens only if the user agrees, so declining keeps both copies
                // available.
                if (AppState.Confirm("Installed. Open the installed copy now and close this one?", "Please confirm"))
                {
                    InstallService.StartInstalledCopy();
                    System.Windows.Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                Log.Error("Install failed: " + ex.Message);
                AppState.Inform("Couldn't install: " + ex.Message);
            }
        }

        /// <summary>
        /// Closes the main window rather than calling Shutdown directly, so the window's own
        /// closing logic still runs.
        /// </summary>
        [RelayCommand]
        private void Exit() => System.Windows.Application.Current.MainWindow?.Close();

        /// <summary>
        /// The dialog gets a callback that runs a non-quiet update check, the same as the menu
        /// command.
        /// </summary>
        [RelayCommand]
        private void OpenOptions()
            => OptionsDialog.Show(State.Settings, () => CheckForUpdatesAsync(false));

        /// <summary>
        /// Each help command opens a fixed web page through UpdateService.OpenUrl.
        /// </summary>
        [RelayCommand] private void OpenDocs() => UpdateService.OpenUrl("https://docs.vendor.example/exchange-cert-manager/");
        [RelayCommand] private void OpenQuickStart() => UpdateService.OpenUrl("https://docs.vendor.example/exchange-cert-manager/quick-start/");
        [RelayCommand] private void OpenTroubleshooting() => UpdateService.OpenUrl("https://docs.vendor.example/exchange-cert-manager/troubleshooting/");
        [RelayCommand] private void OpenWhatsNew() => UpdateService.OpenUrl("https://docs.vendor.example/exchange-cert-manager/whats-new/");
        [RelayCommand] private void OpenDownloads() => UpdateService.OpenUrl("https://downloads.vendor.example/#exchange-cert-manager");
        [RelayCommand] private void OpenTour() => UpdateService.OpenUrl("https://demos.vendor.example/exchange-cert-manager/live/");
        [RelayCommand] private void ReportIssue() => UpdateService.OpenUrl("https://www.vendor.example/contact/");

        [RelayCommand]
        private void ShowAbout()
            => new AboutWindow { Owner = System.Windows.Application.Current.MainWindow }.ShowDialog();
        // ---- Updates: check, ask, download, install ------------

        [RelayCommand]
        private Task CheckForUpdates() => CheckForUpdatesAsync(quiet: false);

        [RelayCommand]
        private async Task InstallUpdate()
        {
            // Does nothing when no update has been found yet.
            if (AvailableUpdate is { } u) await OfferUpdateAsync(u);
        }

        /// <summary>
        /// quiet — checking at startup, so don't open a dialog when there's nothing to say.
        /// </summary>
        public async Task CheckForUpdatesAsync(bool quiet)
        {
            // Returns before any network call; in quiet mode no message is shown at all.
            if (State.IsDemo)
            {
                if (!quiet) AppState.Inform("Updates aren't checked in demo mode.");
                return;
            }

            // Managed copies never contact the update service, and a quiet check only writes to
            // the log.
            if (UpdateService.UpdatesManaged)
            {
                if (quiet) Log.Info("Updates are managed by your organisation: this copy was installed " +
                    "with the MSI and UPDATES=0, so new versions arrive the same way.");
                else AppState.Inform("Updates are managed by your organisation: this copy was " +
                    "installed with the MSI and UPDATES=0, so new versions arrive the same way.");
                return;
            }

            try
            {
                // A null result means the running version is the latest.
                var info = await UpdateService.CheckAsync();
                AvailableUpdate = info;   // drives the button at the bottom-right

                // AvailableUpdate was already set to null above, which hides the update button
                // text.
                if (info is null)
                {
                    if (quiet) Log.Info($"Version {UpdateService.CurrentText} is the latest.");
                    else AppState.Inform($"You have the latest version ({UpdateService.CurrentText}).");
                    return;
                }

                Log.Info($"Version {info.Version} is available (you have {UpdateService.CurrentText}). " +
                         "Tools > Check for updates, or the button at the bottom right.");

                // A startup check only logs and fills the button; the offer dialog appears only
                // when the user asked for the check.
                if (!quiet)
                    await OfferUpdateAsync(info);
            }
            catch (Exception ex)
            {
                // Network or parsing errors never escape: quiet mode writes a warning to the log,
                // and otherwise the user sees the message.
                if (quiet) Log.Warn("Couldn't check for updates: " + ex.Message);
                else AppState.Inform("Couldn't check for updates: " + ex.Message + "\n\n" +
                    "The latest version is always at downloads.vendor.example.");
            }
        }

        private async Task OfferUpdateAsync(UpdateInfo info)
        {
            // Refuses to update while another task has State.IsBusy set.
            if (State.IsBusy)
            {
                AppState.Inform("Wait for the current task to finish, then update.");
                return;
            }

            // Stops if the user declines in the update dialog.
            if (!UpdateDialog.Ask(info)) return;

            if (UpdateService.ExePath is null)
            {
                // Running from source - there's no EXE to swap, so direct to the downloads page instead.
                UpdateService.OpenUrl("https://downloads.vendor.example/#exchange-cert-manager");
                return;
            }

            // Splash while the download-install-restart sequence runs.
            var splash = new SplashWindow { Owner = System.Windows.Application.Current.MainWindow };
            // The splash shows both versions before any download starts.
            splash.ShowUpdate(UpdateService.CurrentText, info.Version);
            splash.Show();

            // Marking the app busy blocks other work and a second update offer while the download
            // runs.
            State.IsBusy = true;
            State.BusyText = "Updating to version " + info.Version + "…";
            string exe;
            try
            {
                // Progress<T> posts reports back to the context it was created on, so the splash
                // is updated from the thread that built it; a null Percent is passed straight to
                // SetProgress.
                exe = await UpdateService.DownloadAndInstallAsync(
                    info,
                    new Progress<(string Status, double? Percent)>(p =>
                    {
                        splash.SetStatus(p.Status);
                        splash.SetProgress(p.Percent);
                    }));

                splash.SetStatus("Updated to " + info.Version + ". Restarting…");
                // Forces a full bar even if the last report was below 100.
                splash.SetProgress(100);

                // Brief pause so the 100% state is actually visible before the process exits.
                await Task.Delay(1200);
            }
            catch (Exception ex)
            {
                // On failure the splash is closed and the method returns, so Restart and Shutdown
                // below run only after success.
                splash.Close();
                Log.Error("Update failed: " + ex.Message);
                AppState.Inform("The update didn't install: " + ex.Message + "\n\n" +
                    "Nothing was changed. You can download it from downloads.vendor.example.");
                return;
            }
            finally
            {
                // Runs on both paths, so IsBusy is already false before the restart begins.
                State.IsBusy = false;
            }

            // Starts the new executable path returned by the install, then shuts this process
            // down.
            UpdateService.Restart(exe);
            System.Windows.Application.Current.Shutdown();
        }
    }
}
