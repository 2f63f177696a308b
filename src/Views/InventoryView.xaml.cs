/*
 * Code-behind for the inventory view; its constructor just loads the XAML layout.
 */
using System.Windows.Controls;

namespace ExchangeCertManager.Views;

public partial class InventoryView : UserControl {
    public InventoryView() { InitializeComponent(); }
}
