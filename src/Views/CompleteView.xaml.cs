/*
 * A page view with no code beyond loading its markup.
 */
using System.Windows.Controls;

namespace ExchangeCertManager.Views;

public partial class CompleteView : UserControl
{
    public CompleteView()
    {
        InitializeComponent();
    }
}
