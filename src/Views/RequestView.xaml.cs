/*
 * Code-behind for the request view; its constructor just loads the XAML layout.
 */
using System.Windows.Controls;

namespace ExchangeCertManager.Views;

public partial class RequestView : UserControl {
    public RequestView() { InitializeComponent(); }
}
