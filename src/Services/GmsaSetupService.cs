/*
 * Sets up the utility's gMSA in two stages. First, if asked, it makes sure the Exchange role group
 * exists through the ExchangeSession. Then it builds a Windows PowerShell script from the options
 * and runs it as a separate process. The script reports back through line prefixes: STEP lines are
 * shown as progress and logged as they arrive, ERROR lines are logged, WAITKDS means a new KDS
 * root key must age first, and a final RESULT line carries the account and the
 * Test-ADServiceAccount outcome. RunAsync turns the collected lines into a GmsaSetupResult or
 * throws.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ExchangeCertManager.Services;

/// <summary>
/// AllExchangeServers chooses whether the 'Exchange Servers' AD group or only this computer may
/// retrieve the password. BackdateKdsRootKey dates a newly created key ten hours back.
/// </summary>
public sealed record GmsaSetupOptions(string Name, bool AllExchangeServers, bool BackdateKdsRootKey, bool CreateRoleGroup);

/// <summary>
/// Account is empty when the run stops for the KDS key. Otherwise it is the domain-qualified SAM
/// name from the RESULT line.
/// </summary>
public sealed record GmsaSetupResult(bool Ready, string Account, string Message);

/// <summary>
/// Sets up the utility's Group Managed Service Account: the optional Exchange role group, the forest's KDS root
/// key, the gMSA itself, its installation on this computer and its local Administrators rights, and a check that
/// Windows will let the computer use it.
/// </summary>
public static class GmsaSetupService
{
    /// <summary>
    /// The script's Get-ADGroup filter and the progress and result messages spell out the same name
    /// literally, so changing it here alone leaves them out of step.
    /// </summary>
    public const string RoleGroupName = "Certificate renewal";

    /// <summary>
    /// Allows one to fifteen letters, digits, '_' or '-'. The name is spliced between single quotes
    /// in the script, and this pattern admits no quote. For example, "CertRenew" passes, while
    /// "CertRenew$" and any 16-character name fail.
    /// </summary>
    private static readonly Regex ValidName = new(@"^[A-Za-z0-9_-]{1,15}$");

    /// <summary>AD limits a gMSA's account name to 15 characters; the name is given without the domain or $.</summary>
    public static string? ValidateName(string name) => ValidName.IsMatch(name)
        ? null
        : "Use up to 15 letters, digits, - or _ (AD limits a gMSA's account name to 15 characters), without the domain or $.";

    /// <summary>
    /// Validation runs before any Exchange or AD call, so a bad name changes nothing. An
    /// ArgumentException carries the text from ValidateName.
    /// </summary>
    public static async Task<GmsaSetupResult> RunAsync(ExchangeSession exchange, GmsaSetupOptions o, IProgress<string>? progress = null)
    {
        var nameError = ValidateName(o.Name);
        if (nameError is not null) throw new ArgumentException(nameError);

        if (o.CreateRoleGroup)
        {
            progress?.Report("Checking the Exchange role group 'Certificate renewal'");
            // A count of zero means no group has that name. Only then is it created, so repeat
            // runs leave an existing group alone.
            if ((await exchange.InvokeAsync("Get-RoleGroup", new() { ["Filter"] = $"Name -eq '{RoleGroupName}'" }, true)).Count == 0)
            {
                progress?.Report("Creating the Exchange role group 'Certificate renewal'");
                await exchange.InvokeAsync("New-RoleGroup", new()
                {
                    ["Name"] = RoleGroupName,
                    ["Roles"] = new[] { "Exchange Server Certificates", "View-Only Configuration" },
                    ["Description"] = "Let's Encrypt renewal task (Exchange Certificate Manager): manage Exchange certificates, read configuration."
                }, false);
            }
        }

        // AD cmdlets live in Windows PowerShell 5.1 only, so the rights work runs there in the background.
        var (exitCode, output) = await RunWindowsPowerShellAsync(BuildScript(o), progress);

        // Takes the last RESULT line, since the script prints it as its final output.
        var result = output.LastOrDefault(l => l.StartsWith("RESULT ", StringComparison.Ordinal));
        // This is checked before the exit code because the script returns right after printing
        // WAITKDS. In that case it exits normally and prints no RESULT line, which would otherwise
        // be treated as a failure.
        if (output.Any(l => l == "WAITKDS"))
            return new GmsaSetupResult(false, "", "The forest had no KDS root key, so one has been created. Domain controllers can't hand out gMSA passwords until it's 10 hours old " +
                "(Microsoft's safeguard for replication). Run Create gMSA again after that, or, in a lab, tick 'back-date the key' to use it now.");

        // When the script's catch prints "ERROR message" and exits 1, the six-character prefix is
        // cut off. Without an ERROR line, the exit code is reported instead.
        if (exitCode != 0 || result is null)
            throw new InvalidOperationException(output.LastOrDefault(l => l.StartsWith("ERROR ", StringComparison.Ordinal))?.Substring(6) ?? $"Windows PowerShell exited with {exitCode}.");

        // For example, "RESULT DOM\Name$ True" splits into three parts. The account is "DOM\Name$"
        // and Ready is true. A missing third part, or "False", gives false.
        var parts = result.Split(' ');
        var account = parts[1];
        var ready = parts.Length > 2 && parts[2].Equals("True", StringComparison.OrdinalIgnoreCase);
        return new GmsaSetupResult(ready, account, ready
            ? $"{account} is ready: this computer can use it, it's a local administrator here" + (o.CreateRoleGroup ? " and a member of the 'Certificate renewal' role group" : "") + "."
            : $"{account} was created, but Test-ADServiceAccount says this computer can't use it yet. If it was only just allowed (through the Exchange Servers group), restart it or run 'klist -li 0x3e7 purge', then try again.");
    }

    /// <summary>STEP lines go to the progress bar; ERROR/RESULT lines are returned for the caller, WAITKDS ends the run early.</summary>
    private static string BuildScript(GmsaSetupOptions o) => $$"""
$ErrorActionPreference = 'Stop'
$ProgressPreference = 'SilentlyContinue'
try {
    $name = '{{o.Name}}'
    if (-not (Get-Module -ListAvailable ActiveDirectory)) {
        # Windows Server: a feature. Windows 10/11 (a management workstation): an optional capability (RSAT).
        if ((Get-CimInstance Win32_OperatingSystem).ProductType -eq 1) {
            'STEP Installing the RSAT Active Directory tools (Windows optional feature; this can take a few minutes)'
            try {
                Add-WindowsCapability -Online -Name 'Rsat.ActiveDirectory.DS-LDS.Tools~~~~0.0.1.0' | Out-Null
            } catch {
                throw "Couldn't install the RSAT Active Directory tools ($($_.Exception.Message)). Add 'RSAT: Active Directory Domain Services and Lightweight Directory Services Tools' in Settings > System > Optional features (WSUS-managed PCs may need it allowed from Windows Update), then try again."
            }
        } else {
            'STEP Installing the Active Directory PowerShell module (RSAT-AD-PowerShell)'
            Install-WindowsFeature RSAT-AD-PowerShell | Out-Null
        }
    }
    Import-Module ActiveDirectory -Verbose:$false
    $domain = Get-ADDomain

    if (-not (Get-KdsRootKey)) {
        if (${{(o.BackdateKdsRootKey ? "true" : "false")}}) {
            'STEP Creating the KDS root key, back-dated so it can be used now (lab only)'
            Add-KdsRootKey -EffectiveTime ((Get-Date).AddHours(-10)) | Out-Null
        } else {
            'STEP Creating the KDS root key'
            Add-KdsRootKey -EffectiveImmediately | Out-Null
            'WAITKDS'
            return
        }
    }

    $allowed = {{(o.AllExchangeServers ? "Get-ADGroup -Identity 'Exchange Servers'" : "Get-ADComputer -Identity $env:COMPUTERNAME")}}
    $gmsa = Get-ADServiceAccount -Filter "Name -eq '$name'" -Properties PrincipalsAllowedToRetrieveManagedPassword
    if ($gmsa) {
        "STEP $name already exists; making sure this computer may use it"
        $current = @($gmsa.PrincipalsAllowedToRetrieveManagedPassword)
        if ($current -notcontains $allowed.DistinguishedName) {
            Set-ADServiceAccount -Identity $gmsa -PrincipalsAllowedToRetrieveManagedPassword ($current + $allowed.DistinguishedName)
        }
    } else {
        "STEP Creating the gMSA $name"
        New-ADServiceAccount -Name $name -DNSHostName "$name.$($domain.DNSRoot)" `
            -PrincipalsAllowedToRetrieveManagedPassword $allowed `
            -Description 'Let''s Encrypt renewal task for Exchange Certificate Manager' -Enabled $true
        $gmsa = Get-ADServiceAccount -Identity $name
    }
    $sam = $gmsa.SamAccountName
    $account = "$($domain.NetBIOSName)\$sam"

    'STEP Installing it on this computer'
    try { Install-ADServiceAccount -Identity $sam } catch { "STEP Install-ADServiceAccount: $($_.Exception.Message)" }

    'STEP Adding it to the local Administrators group'
    try { Add-LocalGroupMember -Group Administrators -Member $account } catch { if ($_.Exception.Message -notmatch 'already a member') { throw } }

    {{(o.CreateRoleGroup ? "'STEP Adding it to the Certificate renewal role group'\n$rg = Get-ADGroup -Filter \"Name -eq 'Certificate renewal'\"\nif ($rg) { Add-ADGroupMember -Identity $rg -Members $gmsa } else { 'STEP The role group isn''t in AD yet; add the gMSA to it later' }" : "")}}

    $ok = Test-ADServiceAccount -Identity $sam
    "RESULT $account $ok"
} catch {
    "ERROR $($_.Exception.Message)"
    exit 1
}
""";

    private static async Task<(int ExitCode, List<string> Lines)> RunWindowsPowerShellAsync(string script, IProgress<string>? progress)
    {
        // The full path under the system directory picks Windows PowerShell 5.1 rather than
        // whatever PowerShell is found on PATH. -EncodedCommand expects Base64 of UTF-16LE text,
        // which Encoding.Unicode produces, so the multi-line script needs no quoting.
        var psi = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe"),
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(script)))
        {
            // Redirecting standard output and error requires UseShellExecute to be false.
            UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true,
        };

        var lines = new List<string>();
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("Couldn't start Windows PowerShell.");
        // The handlers run on thread-pool threads, so every access to lines takes its lock. A null
        // Data value marks the end of the stream.
        p.OutputDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (lines) lines.Add(e.Data);
            // Substring(5) drops "STEP " so the progress text shows only the message.
            if (e.Data.StartsWith("STEP ", StringComparison.Ordinal)) { progress?.Report(e.Data.Substring(5)); Log.Info(e.Data.Substring(5)); }
            else if (e.Data.StartsWith("ERROR ", StringComparison.Ordinal)) Log.Error("gMSA setup: " + e.Data.Substring(6));
        };
        // Standard error is only logged as warnings and never added to lines. It therefore can't
        // supply RESULT, ERROR or WAITKDS to RunAsync.
        p.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) Log.Warn("gMSA setup: " + e.Data); };
        // Reading starts only after both handlers are attached, so no early line is missed.
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        await p.WaitForExitAsync();
        // The list is copied under the lock, so the caller gets a snapshot that no handler still
        // writes to.
        lock (lines) return (p.ExitCode, lines.ToList());
    }
}
