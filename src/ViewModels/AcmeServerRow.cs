/*
 * Wraps one Exchange server as a selectable row, with an editable webroot seeded from the ACME
 * service's default for that server.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using ExchangeCertManager.Models;
using ExchangeCertManager.Services;

namespace ExchangeCertManager.ViewModels;

public sealed partial class AcmeServerRow : ObservableObject {
    public AcmeServerRow(ExchangeServerInfo server) {
        Server = server;
        _webroot = AcmeService.DefaultWebroot(server);
    }

    public ExchangeServerInfo Server { get; }
    public string Name => Server.Name;

    /// <summary>
    /// Rows start selected; the toolkit generates notifying IsSelected and Webroot properties from
    /// these fields.
    /// </summary>
    [ObservableProperty] private bool _isSelected = true;
    [ObservableProperty] private string _webroot;
}
