/*
 * Shows a modal choice of the server to create the new Exchange Auth certificate on, and whether
 * it goes live now or is staged, built on DialogFrame. The caller's urgent flag decides which
 * option starts checked, and Cancel gives null.
 */
using System.Windows.Controls;
using ExchangeCertManager.Services;

namespace ExchangeCertManager.Views;

/// <summary>Where the new Auth certificate is made, and whether it goes live now or is staged.</summary>
public static class AuthRenewDialog
{
    /// <summary>The server and true for "now", or null on Cancel.</summary>
    public static (string Server, bool Immediate)? Show(List<string> servers, bool urgent)
    {
        // The first server is preselected; with an empty list nothing is selected, and the server
        // returned is null.
        var server = new ComboBox { ItemsSource = servers, SelectedIndex = 0, MinWidth = 200, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var now = new RadioButton
        {
            Content = DialogFrame.Text("Make it active now: publish it, clear the previous one and recycle the OWA and ECP app pools. " +
                                       "Users may have to sign in to OWA and ECP again."),
            IsChecked = urgent,
        };
        // Both radio buttons sit in one panel, so WPF groups them and checking one clears the
        // other.
        var staged = new RadioButton
        {
            Content = DialogFrame.Text($"Stage it: it becomes active on its own in {FixService.StagingDelay.TotalHours:0} hours, " +
                                       "once every server has it. Nothing is restarted."),
            IsChecked = !urgent,
        };

        if (!DialogFrame.Show("Renew the Exchange Auth certificate",
                [DialogFrame.Text("Create the new Auth certificate on:"), server, now, staged], okText: "Renew"))
            return null;
        return ((string)server.SelectedItem, now.IsChecked == true);
    }
}
