/*
 * Code-behind that only loads the view's XAML layout.
 */
using System.Windows.Controls;

namespace ExchangeCertManager.Views;

public partial class DeployView : UserControl {
    public DeployView() { InitializeComponent(); }
}
