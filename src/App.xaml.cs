using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Windows;
using ExchangeCertManager.Helpers;
using ExchangeCertManager.Services;
using ExchangeCertManager.ViewModels;

namespace ExchangeCertManager;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Scheduled renewal mode: "--renew-acme" [--force] runs the renewal once, headlessly, and exits
        // with the renewal's result code.
        if (e.Args.Any(a => a.Equals("--renew-acme", StringComparison.OrdinalIgnoreCase)))
        {
            // A headless run has no window, so only the explicit Shutdown below can end it.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            bool force = e.Args.Any(a => a.Equals("--force", StringComparison.OrdinalIgnoreCase));
            // Starts at 1 so a run that throws still exits with a failure code.
            int exit = 1;
            try { exit = await RenewalRunner.RunAsync(force); }
            catch (Exception ex) { Log.Error($"Renewal run failed: {ex}"); }
            Shutdown(exit);
            return;
        }

        int shotsIndex = Array.FindIndex(e.Args, a => a.Equals("--screenshots", StringComparison.OrdinalIgnoreCase));
        // The argument after --screenshots is the output folder. For example, "--screenshots out"
        // writes to "out", and a trailing "--screenshots" uses "screenshots".
        string? shotsDir = shotsIndex >= 0 ? (shotsIndex + 1 < e.Args.Length ? e.Args[shotsIndex + 1] : "screenshots") : null;
        // --demo has the same demo data and the same opening page as --screenshots, without writing the PNGs.
        bool demo = shotsDir != null || e.Args.Any(a => a.Equals("--demo", StringComparison.OrdinalIgnoreCase));
        // Only screenshot runs are headless. Plain --demo still shows error message boxes.
        _headless = shotsDir != null;
        DispatcherUnhandledException += OnUnhandled;
        Log.Info($"Exchange Certificate Manager started on {Environment.MachineName}");

        // Until the main window exists, a splash shows what startup is doing.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        var splash = new SplashWindow();
        splash.Show();
        var shown = Stopwatch.StartNew();

        try
        {
            splash.SetStatus("Loading the PowerShell engine…");
            await Task.Run(() =>
            {
                // Building a PowerShell instance pays the engine's startup cost once, here.
                using var warm = System.Management.Automation.PowerShell.Create();
            });
            splash.SetStatus("Looking for Exchange on this machine…");
            string? local = await Task.Run(ExchangeSession.DetectLocalExchangeServer);
            splash.SetStatus(local != null ? $"Found {local}. Opening…" : "Opening…");
            // Screenshot pass: capture the splash as well.
            if (shotsDir != null) await DemoMode.CaptureSplashAsync(splash, shotsDir);
            // Keep the splash up for at least two seconds.
            var remaining = TimeSpan.FromSeconds(2) - shown.Elapsed;
            // For example, if startup work took 0.5 s, this waits the remaining 1.5 s. If it took
            // longer, there is no wait.
            if (remaining > TimeSpan.Zero) await Task.Delay(remaining);
        }
        catch (Exception ex)
        {
            // Failed startup checks are only logged. The main window still opens.
            Log.Warn($"Startup check: {ex.Message}");
        }

        MainWindow main;
        try
        {
            main = new MainWindow();
        }
        catch (Exception ex)
        {
            splash.Close();
            // Without the window, say why instead of leaving the process running unseen.
            MessageBox.Show($"Exchange Certificate Manager couldn't open: {ex.Message}", "Exchange Certificate Manager", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
            return;
        }
        if (shotsDir != null)
        {
            main.WindowStartupLocation = WindowStartupLocation.Manual;
            main.Left = 0; main.Top = 0;
            main.Width = 1440;
            main.Height = 900;
        }
        MainWindow = main;
        // Switch only after MainWindow is assigned. From here on, closing the main window ends the
        // app.
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();
        main.Activate();
        // The splash closes after the main window is shown, so there is no moment with nothing on
        // screen.
        splash.Close();
        // Demo and screenshot runs skip update cleanup and update checks.
        if (!demo && main.DataContext is MainViewModel startupViewModel)
        {
            UpdateService.CleanUpAsync();
            if (startupViewModel.State.Settings.CheckForUpdatesAtStartup)
                startupViewModel.CheckForUpdatesAsync(true);
        }

        if (demo && main.DataContext is MainViewModel viewModel)
        {
            DemoMode.Seed(viewModel);
            // Demo data opens on the inventory page.
            viewModel.Navigate("inventory");
            if (shotsDir != null)
            {
                await DemoMode.CaptureAsync(main, viewModel, shotsDir);
                // A screenshot run ends by itself once the captures are written.
                Shutdown(0);
            }
        }
    }

    private bool _headless;

    private void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Log the real chain (inner-most first) - otherwise a crash that's reported as just its
        // outer message leaves no trail of what actually failed.
        var root = e.Exception;
        while (root.InnerException != null) root = root.InnerException;
        // Logs the root exception's type and message, plus at most its first six stack lines
        // joined by " <- ".
        Log.Error($"Unexpected error: {root.GetType().Name}: {root.Message} | {string.Join(" <- ", (root.StackTrace ?? "").Split('\n').Take(6).Select(l => l.Trim()))}");
        // In a screenshot run there's nobody to answer a message box.
        if (_headless)
        {
            e.Handled = true;
            return;
        }
        // The box shows the outer message, while the log above holds the root cause. Handled keeps
        // the app running.
        MessageBox.Show(e.Exception.Message, "Exchange Certificate Manager", MessageBoxButton.OK, MessageBoxImage.Error);
        e.Handled = true;
    }
}
