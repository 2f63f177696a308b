using System.Windows;
using System.Windows.Controls;
using ExchangeCertManager.ViewModels;

namespace ExchangeCertManager.Views;

/// <summary>
/// The place the SMTP2GO key is typed.
/// </summary>
public partial class AlertsView : UserControl
{
    public AlertsView()
    {
        InitializeComponent();
        // The key box isn't bound, and the VM can't see the View - so a programmatic clear (right after a
        // save) uses the VM's signal to blank the box.
        DataContextChanged += (_, e) =>
        {
            // Unhooking the old view model keeps a replaced one from blanking this box after its
            // own save.
            if (e.OldValue is AlertsViewModel old) old.Smtp2GoKeySaved -= ClearKey;
            if (e.NewValue is AlertsViewModel vm) vm.Smtp2GoKeySaved += ClearKey;
        };
    }

    private void ClearKey(object? sender, EventArgs e) => Smtp2GoKeyBox.Clear();

    private void OnSmtp2GoKeyChanged(object sender, RoutedEventArgs e)
    {
        // PasswordBox.Password can't be bound, so every keystroke is pushed to the view model
        // here.
        if (DataContext is AlertsViewModel vm) vm.Smtp2GoKeyInput = Smtp2GoKeyBox.Password;
    }
}
