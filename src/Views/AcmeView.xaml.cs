/*
 * Copies the two password boxes' text into the view model as it is typed. The token box is emptied
 * when the view model signals a saved token.
 */
using System.Windows;
using System.Windows.Controls;
using ExchangeCertManager.ViewModels;

namespace ExchangeCertManager.Views;

public partial class AcmeView : UserControl
{
    public AcmeView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            // Unhooking the old view model before hooking the new one keeps a replaced view model
            // from clearing this box.
            if (e.OldValue is AcmeViewModel old) old.CloudflareTokenSaved -= ClearToken;
            if (e.NewValue is AcmeViewModel vm) vm.CloudflareTokenSaved += ClearToken;
        };
    }

    private void ClearToken(object? sender, EventArgs e) => CloudflareTokenBox.Clear();

    private void OnCloudflareTokenChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is AcmeViewModel vm) vm.CloudflareTokenInput = CloudflareTokenBox.Password;
    }

    private void OnTaskPasswordChanged(object sender, RoutedEventArgs e)
    {
        if (DataContext is AcmeViewModel vm) vm.TaskPassword = TaskPasswordInput.Password;
    }
}
