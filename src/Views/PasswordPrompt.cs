using System.Windows.Controls;
using ExchangeCertManager.ViewModels;

namespace ExchangeCertManager.Views;

/// <summary>Asks for a password, twice when it's being set.</summary>
public static class PasswordPrompt
{
    /// <summary>The password, or null on Cancel. An empty one isn't taken.</summary>
    public static string? Ask(string message, bool confirm)
    {
        var first = new PasswordBox { MinWidth = 300 };
        var second = new PasswordBox { MinWidth = 300 };
        var content = new List<System.Windows.UIElement> { DialogFrame.Text(message), first };
        if (confirm) content.AddRange([DialogFrame.Text("Type it again:"), second]);

        bool Accept()
        {
            if (first.Password.Length == 0) { AppState.Inform("Enter a password."); return false; }
            if (confirm && first.Password != second.Password) { AppState.Inform("The two passwords don't match."); return false; }
            return true;
        }

        first.Loaded += (_, _) => first.Focus();
        return DialogFrame.Show("Password", content, Accept) ? first.Password : null;
    }
}
