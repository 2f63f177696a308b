using System.Windows;
using System.Windows.Controls;
using ExchangeCertManager.ViewModels;

namespace ExchangeCertManager.Views;

public partial class ConnectView : UserControl {
    public ConnectView() { InitializeComponent(); }

    // PasswordBox doesn't bind to view-model state, so we bridge it manually.
    private void OnPasswordChanged(object sender, RoutedEventArgs e) {
        if (DataContext is ConnectViewModel vm)
            vm.Password = PasswordInput.Password;
    }
}
