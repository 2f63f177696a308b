/*
 * Fills the about dialog with the running version, the data folder and where the program runs
 * from. Its links and buttons go to the browser or Explorer through shared helpers.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Navigation;
using ExchangeCertManager.Services;

namespace ExchangeCertManager;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        txtVersion.Text = $"Version {UpdateService.CurrentText}";
        txtFolder.Text = AppPaths.ProgramData;
        // Either demo flag picks the installed wording whatever the real location, so demo runs
        // read as an installed copy.
        bool demo = System.Linq.Enumerable.Any(Environment.GetCommandLineArgs(), a => a == "--demo" || a == "--screenshots");
        txtInstalled.Text = InstallService.IsRunningInstalledCopy || demo
            ? $"Installed in {AppPaths.InstallDirectory}."
            : $"Running from {Environment.ProcessPath}. File > Install on this Server puts a copy in Program Files.";
    }

    private void Website_Click(object sender, RoutedEventArgs e) =>
        UpdateService.OpenUrl("https://www.product.example/");

    private void Docs_Click(object sender, RoutedEventArgs e) =>
        UpdateService.OpenUrl("https://docs.product.example/exchange-cert-manager/");

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Handled is set after opening so the event does not route any further.
        UpdateService.OpenUrl(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        // The folder is created when absent, so Explorer gets an existing path. The quotes keep a
        // path with spaces as one argument.
        if (!Directory.Exists(AppPaths.ProgramData)) AppPaths.EnsureSecureDirectory(AppPaths.ProgramData);
        Process.Start(new ProcessStartInfo("explorer.exe", $"\"{AppPaths.ProgramData}\"") { UseShellExecute = true });
    }
}
