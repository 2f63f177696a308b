/*
 * Asks in a Yes/No message box, owned by the main window, whether to install the offered version;
 * only Yes gives true.
 */
using System.Windows;
using ExchangeCertManager.Services;

namespace ExchangeCertManager.Views;

/// <summary>Asks whether to install a new version.</summary>
public static class UpdateDialog
{
    public static bool Ask(UpdateInfo info)
    {
        // With no publish text the clause is left out, so the message reads "Version X is
        // available. You have …".
        var published = info.PublishedText.Length > 0 ? $", published {info.PublishedText}" : "";
        return MessageBox.Show(Application.Current.MainWindow!,
                   $"Version {info.Version} is available{published}. You have {UpdateService.CurrentText}.\n\n" +
                   "Download and install it now? The download is checked against its published SHA-256, and the app restarts when it's done.",
                   "Update Exchange Certificate Manager", MessageBoxButton.YesNo, MessageBoxImage.Question)
               == MessageBoxResult.Yes;
    }
}
