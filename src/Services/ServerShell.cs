using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace ExchangeCertManager.Services;

/// <summary>
/// One-off commands on an Exchange server's normal PowerShell session (WinRM, port 5985). Unlike the Exchange
/// management shell session, remote PowerShell can run arbitrary commands rather than just cmdlets, which the
/// Auth-certificate renewal needs to import WebAdministration and recycle the OWA and ECP app pools.
/// </summary>
public static class ServerShell
{
    public static async Task RunAsync(string server, PSCredential? credential, string script)
    {
        // Uses plain HTTP on 5985 with Kerberos and the Exchange session's credential. Opening may
        // take up to 30 s, and each operation up to 5 minutes.
        var info = new WSManConnectionInfo(new Uri($"http://{server}:5985/wsman"),
                                           "http://schemas.microsoft.com/powershell/Microsoft.PowerShell", credential)
        {
            AuthenticationMechanism = AuthenticationMechanism.Kerberos,
            OpenTimeout = 30000,
            OperationTimeout = 300000,
        };

        await Task.Run(() =>
        {
            // A fresh runspace is created per call and closed on return, so nothing carries over
            // between servers.
            using var runspace = RunspaceFactory.CreateRunspace(info);
            runspace.Open();

            using var ps = PowerShell.Create();
            ps.Runspace = runspace;
            ps.AddScript(script);
            // Output is discarded, and only the Error stream decides failure. Terminating errors
            // throw from Invoke as they are.
            ps.Invoke();

            if (ps.Streams.Error.Count > 0)
                throw new InvalidOperationException(string.Join(" | ", ps.Streams.Error.Select(e => e.Exception?.Message ?? e.ToString())));
        });
    }
}
