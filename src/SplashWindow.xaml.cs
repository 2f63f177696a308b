using System.Windows;
using ExchangeCertManager.Services;

namespace ExchangeCertManager;

/// <summary>
/// Shown for the length of the startup work, before the main window exists. It shows the product's
/// version and what startup is doing.
/// </summary>
public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();
        VersionText.Text = $"Version {UpdateService.CurrentText}";
    }

    public void SetStatus(string text) => StatusText.Text = text;

    /// <summary>
    /// Switches the panel to an update: its own label and the new version number against the running one.
    /// </summary>
    public void ShowUpdate(string from, string to)
    {
        Title = "Updating Exchange Certificate Manager";
        UpdatingLabel.Visibility = Visibility.Visible;
        VersionText.Text = $"Version {from} → {to}";
        Tagline.Text = "The new version is checked against its published SHA-256 before it replaces this one. The app restarts when it's done.";
        // Topmost keeps the update panel above other windows while the replacement runs.
        Topmost = true;
    }

    public void SetProgress(double? percent)
    {
        // Null switches to an indeterminate bar and leaves the last value as it was.
        Progress.IsIndeterminate = percent == null;
        // Out-of-range input is clamped. For example, 130 shows as 100 and -5 as 0.
        if (percent != null) Progress.Value = Math.Clamp(percent.Value, 0, 100);
    }
}
