using System.Windows;
using System.Windows.Controls;

namespace ExchangeCertManager.Views;

/// <summary>
/// What the small dialogs share: their content stacked above OK and Cancel, in a modal window owned by the main
/// window.
/// </summary>
internal static class DialogFrame
{
    /// <summary>True once OK is pressed and <paramref name="accept"/> (if any) agrees; false on Cancel.</summary>
    public static bool Show(string title, IEnumerable<UIElement> content, Func<bool>? accept = null, string okText = "OK")
    {
        var panel = new StackPanel { Margin = new Thickness(16) };
        foreach (var element in content)
        {
            if (element is FrameworkElement f) f.Margin = new Thickness(0, 0, 0, 8);
            panel.Children.Add(element);
        }

        var window = new Window
        {
            Title = title,
            Content = panel,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 640,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Owner = Application.Current.MainWindow,
        };
        var ok = new Button { Content = okText, IsDefault = true, MinWidth = 80, Margin = new Thickness(0, 0, 8, 0) };
        var cancel = new Button { Content = "Cancel", IsCancel = true, MinWidth = 80 };
        // A check that fails says why itself and keeps the dialog open.
        ok.Click += (_, _) => { if (accept?.Invoke() != false) window.DialogResult = true; };
        panel.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Children = { ok, cancel } });
        return window.ShowDialog() == true;
    }

    public static TextBlock Text(string text) => new() { Text = text, TextWrapping = TextWrapping.Wrap };
}
