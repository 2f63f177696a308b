/*
 * Collects the gMSA name and setup choices in a DialogFrame dialog and returns them as
 * GmsaSetupOptions, or null on Cancel. When OK is pressed the trimmed name goes through
 * GmsaSetupService.ValidateName, and a name it rejects is reported and keeps the dialog open.
 */
using System.Windows.Controls;
using ExchangeCertManager.Services;
using ExchangeCertManager.ViewModels;

namespace ExchangeCertManager.Views;

/// <summary>The options for creating the renewal task's gMSA.</summary>
public static class CreateGmsaDialog
{
    /// <summary>The options, or null on Cancel. The name is checked before the dialog closes.</summary>
    public static GmsaSetupOptions? Show(string defaultName)
    {
        var name = new TextBox { Text = defaultName, MinWidth = 200, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
        var allServers = new RadioButton { Content = "All Exchange servers may use it (the Exchange Servers group)", IsChecked = true };
        // Never read back: the two radio buttons share a panel, so choosing this one just leaves
        // allServers unchecked, which the result reports as false.
        var thisComputer = new RadioButton { Content = "Only this computer" };
        var backdate = new CheckBox { Content = DialogFrame.Text("Back-date the KDS root key if one has to be created, so the gMSA works now (lab only)") };
        var roleGroup = new CheckBox { Content = $"Create the '{GmsaSetupService.RoleGroupName}' role group and add the gMSA to it", IsChecked = true };

        bool Accept()
        {
            if (GmsaSetupService.ValidateName(name.Text.Trim()) is string problem) { AppState.Inform(problem); return false; }
            return true;
        }

        if (!DialogFrame.Show("Create a gMSA for the renewal task",
                [DialogFrame.Text("gMSA name (without the domain or $):"), name, allServers, thisComputer, backdate, roleGroup], Accept, "Create"))
            return null;
        // The same trimmed text that ValidateName accepted is what's returned.
        return new GmsaSetupOptions(name.Text.Trim(), allServers.IsChecked == true, backdate.IsChecked == true, roleGroup.IsChecked == true);
    }
}
