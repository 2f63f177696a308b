using System.Windows.Controls;
using ExchangeCertManager.ViewModels;

namespace ExchangeCertManager.Views;

/// <summary>Tools > Options: the start-up update check, and a check now.</summary>
public static class OptionsDialog
{
    public static void Show(UserSettings settings, Func<Task> checkNow)
    {
        var atStartup = new CheckBox { Content = "Check for updates at start-up", IsChecked = settings.CheckForUpdatesAtStartup };
        var check = new Button { Content = "Check now", HorizontalAlignment = System.Windows.HorizontalAlignment.Left, MinWidth = 80 };
        check.Click += async (_, _) =>
        {
            // Disabled while the check runs, so it can't be started twice.
            check.IsEnabled = false;
            try { await checkNow(); }
            finally { check.IsEnabled = true; }
        };

        if (!DialogFrame.Show("Options", [atStartup, check])) return;
        settings.CheckForUpdatesAtStartup = atStartup.IsChecked == true;
        settings.Save();
    }
}
