using System.Windows;
using System.Windows.Controls;
using ExchangeCertManager.ViewModels;

namespace ExchangeCertManager.Views;

public partial class ImportView : UserControl {
    public ImportView() { InitializeComponent(); }

    // PasswordBox doesn't bind to view-model state, so we bridge it manually.
    private void OnPasswordChanged(object sender, RoutedEventArgs e) {
        // Any other DataContext, including null, leaves the typed password unrecorded.
        if (DataContext is ImportViewModel vm)
            vm.Password = PasswordInput.Password;
    }
}
