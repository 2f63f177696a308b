using System.Collections.ObjectModel;
using System.Management.Automation;
using System.Management.Automation.Runspaces;

namespace ExchangeCertManager.Services;

public sealed class ExchangeCommandException(string command, string message) : Exception($"{command}: {message}");

/// <summary>An open Remote PowerShell session to an Exchange server's shell.</summary>
public sealed class ExchangeSession : IDisposable
{
    public string ConnectedServer { get; }
    public string ConnectedAs { get; }
    public PSCredential? Credential { get; }

    private readonly Runspace _runspace;     // only ever used on worker threads
    private readonly SemaphoreSlim _gate = new(1, 1);    // one command at a time on the runspace

    private ExchangeSession(Runspace runspace, string server, string connectedAs, PSCredential? credential)
    {
        _runspace = runspace;
        ConnectedServer = server;
        ConnectedAs = connectedAs;
        Credential = credential;
    }

    private const string ExchangeShellUri = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

    /// <summary>
    /// Opens the server's Exchange PowerShell endpoint over Kerberos, as the credential given or, with none, as
    /// the current Windows sign-in.
    /// </summary>
    public static async Task<ExchangeSession> ConnectAsync(string server, PSCredential? credential = null)
    {
        server = server.Trim();
        var info = new WSManConnectionInfo(new Uri($"http://{server}/PowerShell/"), ExchangeShellUri, credential)
        {
            AuthenticationMechanism = AuthenticationMechanism.Kerberos,
        };

        // Opened on a worker thread, like every command that runs on it later. A runspace that
        // fails to open is disposed, so a failed connect leaves nothing open.
        var runspace = await Task.Run(() =>
        {
            var r = RunspaceFactory.CreateRunspace(info);
            try { r.Open(); return r; }
            catch (Exception e)
            {
                r.Dispose();
                throw new InvalidOperationException($"Couldn't connect to {server}: {e.Message}", e);
            }
        });

        var connectedAs = credential?.UserName ?? $"{Environment.UserDomainName}\\{Environment.UserName}";
        Log.Success($"Connected to {server} as {connectedAs}");
        return new ExchangeSession(runspace, server, connectedAs, credential);
    }

    /// <summary>Runs one command on the session (optionally piped through Select-Object), one command at a time.
    /// With <paramref name="wrapErrors"/>, non-terminating errors are logged as warnings and the result is returned.</summary>
    public async Task<IReadOnlyList<PSObject>> InvokeAsync(string command, Dictionary<string, object?>? parameters = null,
                                                           bool quiet = false, CancellationToken ct = default,
                                                           IReadOnlyList<string>? properties = null, bool wrapErrors = false)
    {
        // The gate is taken before the try, so a wait cancelled by ct never releases a slot it
        // didn't get.
        await _gate.WaitAsync(ct);
        try
        {
            // ct only stops the work from starting. Once Invoke is running, it isn't interrupted.
            return await Task.Run(() =>
            {
                using var ps = PowerShell.Create();
                ps.Runspace = _runspace;
                ps.AddCommand(command);

                if (parameters is not null)
                    foreach (var (name, value) in parameters)
                        if (value is null)
                            ps.AddParameter(name);                        // bare switch
                        else if (value == Null)
                            ps.AddParameter(name, null);                  // explicit $null
                        else
                            ps.AddParameter(name, value);

                // Select-Object is appended as a second pipeline stage, so only the listed
                // properties come back.
                if (properties is { Count: > 0 })
                    ps.AddCommand("Select-Object").AddParameter("Property", properties.ToArray());

                if (!quiet)
                    Log.Info("> " + Describe(command, parameters));

                Collection<PSObject> output;
                // Terminating errors throw here. Non-terminating ones only land in the Error
                // stream and are checked below, after warnings are logged.
                try { output = ps.Invoke(); }
                catch (RuntimeException e) { throw new ExchangeCommandException(command, e.Message); }

                foreach (WarningRecord w in ps.Streams.Warning)
                    Log.Warn($"{command}: {w.Message}");

                if (ps.Streams.Error.Count > 0)
                {
                    // Distinct drops repeats, e.g. the same error raised once per object.
                    string message = string.Join(" | ", ps.Streams.Error.Select(e => e.Exception?.Message ?? e.ToString()).Distinct());
                    // The caller judges the result itself, e.g. an empty answer for a missing
                    // certificate, so the errors are only logged.
                    if (wrapErrors) Log.Warn($"{command}: {message}");
                    else throw new ExchangeCommandException(command, message);
                }

                return (IReadOnlyList<PSObject>)output.Where(r => r is not null).ToList();
            }, ct);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>For the log only: the command as it would be typed, with secrets masked. `null` value → bare switch.</summary>
    public static string Describe(string command, IDictionary<string, object?>? parameters)
    {
        if (parameters is null || parameters.Count == 0)
            return command;

        // Order matters here. string and byte[] are both IEnumerable, so they must match before
        // the IEnumerable arm, or a string would render as its characters joined by commas. A bool
        // renders as "-Confirm:$false".
        var rendered = parameters.Select(p => p.Value switch
        {
            null => $"-{p.Key}",
            object v when v == Null => $"-{p.Key} $null",
            bool b => $"-{p.Key}:${b.ToString().ToLowerInvariant()}",
            DateTime d => $"-{p.Key} '{d:yyyy-MM-dd HH:mm}'",
            System.Security.SecureString => $"-{p.Key} ********",
            byte[] bytes => $"-{p.Key} <{bytes.Length:N0} bytes>",
            string s => $"-{p.Key} '{s}'",
            System.Collections.IEnumerable e => e.Cast<object>().Any()
                                                ? $"-{p.Key} " + string.Join(",", e.Cast<object>())
                                                : $"-{p.Key} @()",
            _ => $"-{p.Key} {p.Value}"})
            .ToArray();

        return command + " " + string.Join(" ", rendered);
    }

    public void Dispose()
    {
        // Close can throw on a broken connection; the runspace and gate are still disposed.
        try { _runspace.Close(); } catch { /* nothing to clean up */ }
        _runspace.Dispose();
        _gate.Dispose();
    }

    /// <summary>Sentinel for parameters that must be passed an explicit $null (e.g. -PreviousServices $null).</summary>
    public static readonly object Null = new();

    /// <summary>This machine's host name when it has the Exchange Management Shell installed; otherwise null.</summary>
    public static string? DetectLocalExchangeServer()
    {
        try
        {
            // Only the v15 setup key with MsiInstallPath counts as an installed shell. Any
            // failure, including name resolution, yields null.
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\ExchangeServer\v15\Setup");
            if (key?.GetValue("MsiInstallPath") is null)
                return null;

            // An empty string resolves the local machine and returns the host name as DNS reports
            // it.
            return System.Net.Dns.GetHostEntry(string.Empty).HostName;
        }
        catch { return null; }
    }
}
