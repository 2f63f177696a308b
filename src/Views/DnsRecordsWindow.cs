using System.Windows;
using System.Windows.Controls;

namespace ExchangeCertManager.Views;

/// <summary>The TXT records to add by hand for the DNS challenge.</summary>
public static class DnsRecordsWindow
{
    /// <summary>True once the user says the records are added; false on Cancel.</summary>
    public static bool Show(IReadOnlyList<(string Name, string Value)> records)
    {
        var content = new List<UIElement>
        {
            DialogFrame.Text("Add these TXT records in your public DNS, wait for them to show up, then carry on. Let's Encrypt checks them straight away."),
        };
        foreach (var (name, value) in records)
        {
            // Read-only text boxes, so each part can be selected and copied.
            content.Add(new TextBox { Text = name, IsReadOnly = true, MinWidth = 480 });
            content.Add(new TextBox { Text = value, IsReadOnly = true, MinWidth = 480 });
        }
        return DialogFrame.Show("DNS records for Let's Encrypt", content, okText: "They're added");
    }
}
