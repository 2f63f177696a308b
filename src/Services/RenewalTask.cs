using System.IO;
using System.Security;
using System.Security.Principal;

namespace ExchangeCertManager.Services;

/// <summary>
/// Creates (or refreshes) the Windows scheduled task that runs the renewal once a
/// day: ExchangeCertManager.exe --renew-acme, which renews any Let's Encrypt
/// certificate within 30 days of expiry and sends the expiry alerts.
///
/// Registered under the identity you point it at -- usually the gMSA
/// (YOURDOMAIN\svc-exch$, no password), or any account with its password as a
/// fallback.
///
/// Created over COM (Schedule.Service) rather than with "schtasks /create".
/// </summary>
public static class RenewalTask
{
    /// <summary>What the renewal task is called in Task Scheduler (under the root folder).</summary>
    public const string TaskName = "Exchange Certificate Manager - Let's Encrypt renewal";

    /// <summary>
    /// Creates the task, or replaces any existing one with the same name --
    /// nothing here changes once set, so "edit in place" just re-registers it.
    /// <paramref name="userName"/> can be a gMSA ("DOMAIN\svc-exch$", no password)
    /// or a plain account; with no password it's taken as a gMSA and a $ is added
    /// if the name doesn't already end in one.
    /// </summary>
    public static void Register(string userName, SecureString? password, string exe)
    {
        // Any name given without a password is taken as a gMSA. So "svc-exch" is registered as
        // "svc-exch$", and a name that already ends in $ is left alone.
        if (password is null && !userName.EndsWith('$'))
            userName += "$";   // a gMSA

        // Tomorrow at 03:17, daily after.
        var startBoundary = DateTime.Today.AddDays(1).AddHours(3).AddMinutes(17).ToString("s");

        // The account name and exe path are escaped so that an & or < in them can't break the XML.
        // RandomDelay spreads the start over up to 45 minutes, IgnoreNew skips a start while a run
        // is still going, and StartWhenAvailable catches up a missed run.
        var xml =
$@"<?xml version=""1.0"" encoding=""UTF-16""?>
<Task version=""1.2"" xmlns=""http://schemas.microsoft.com/windows/2004/02/mit/task"">
  <RegistrationInfo>
    <Author>Northwind Traders</Author>
    <Description>Renews Let's Encrypt certificates for Exchange when they're within 30 days of expiry, and sends certificate expiry alerts if they're turned on. Logs in {Log.LogDirectory}.</Description>
  </RegistrationInfo>
  <Triggers>
    <CalendarTrigger>
      <StartBoundary>{startBoundary}</StartBoundary>
      <ScheduleByDay><DaysInterval>1</DaysInterval></ScheduleByDay>
      <RandomDelay>PT45M</RandomDelay>
    </CalendarTrigger>
  </Triggers>
  <Principals>
    <Principal id=""Author"">
      <UserId>{SecurityElement.Escape(userName)}</UserId>
      <LogonType>Password</LogonType>
      <RunLevel>HighestAvailable</RunLevel>
    </Principal>
  </Principals>
  <Settings>
    <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
    <StartWhenAvailable>true</StartWhenAvailable>
    <RunOnlyIfNetworkAvailable>true</RunOnlyIfNetworkAvailable>
    <ExecutionTimeLimit>PT2H</ExecutionTimeLimit>
    <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
  </Settings>
  <Actions Context=""Author"">
    <Exec>
      <Command>{SecurityElement.Escape(exe)}</Command>
      <Arguments>--renew-acme</Arguments>
    </Exec>
  </Actions>
</Task>";

        dynamic folder = Folder();
        // RegisterTask takes the password as a plain string, so it is unwrapped here. With no
        // password, null is passed on.
        string? pw = password is not null ? new System.Net.NetworkCredential(string.Empty, password).Password : null;

        // TASK_CREATE_OR_UPDATE (6), TASK_LOGON_PASSWORD (1) -- works for a gMSA too
        // (userName ending in $, no password).
        folder.RegisterTask(TaskName, xml, 6, userName, pw, 1, null);
        // userName here already carries any $ added above.
        Log.Success($"Scheduled task '{TaskName}' registered to run daily as {userName}" + (password is null ? " (gMSA)" : ""));
    }

    /// <summary>Whether the task already exists (so the UI can show it).</summary>
    public static bool Exists() => Info() is not null;

    /// <summary>
    /// What the task is set to do and how it last went (Task Scheduler's LastTaskResult,
    /// NextRunTime etc.). Null if it doesn't exist or anything goes wrong.
    /// </summary>
    public static RenewalTaskInfo? Info()
    {
        try
        {
            dynamic folder = Folder();
            dynamic task = folder.GetTask(TaskName);

            string principal = task.Definition.Principal.UserId ?? "";
            var lastRun = (DateTime)task.LastRunTime;
            var nextRun = (DateTime)task.NextRunTime;
            // Failure HRESULTs come back as negative ints. ResultText casts to uint so they match
            // its hex cases.
            int result = (int)task.LastTaskResult;
            int state = (int)task.State;

            string command = "";
            // This has its own catch, so a first action without a Path can't make the whole of
            // Info return null. Task Scheduler collections start at index 1.
            try { command = task.Definition.Actions.Item(1).Path ?? ""; } catch { }

            // Anything that isn't 1 to 4 shows as Unknown.
            string stateName = state switch { 1 => "Disabled", 2 => "Queued", 3 => "Ready", 4 => "Running", _ => "Unknown" };
            return new RenewalTaskInfo(principal, principal.EndsWith('$'),
                NormaliseRunTime(lastRun), result, NormaliseRunTime(nextRun), stateName, command);
        }
        catch
        {
            // A missing task makes GetTask throw, so this also covers "doesn't exist". So does an
            // unreachable Task Scheduler, which means Exists reads false in both cases.
            return null;
        }
    }

    /// <summary>
    /// An unset run time comes back as an early placeholder date; anything before
    /// the year 2000 is treated as no time at all.
    /// </summary>
    private static DateTime? NormaliseRunTime(DateTime time) => time.Year >= 2000 ? time : null;

    /// <summary>
    /// Works out the actual Windows account a gMSA resolves to (e.g.
    /// "DOMAIN\svc-exch$") and gives that back instead of the short name.
    /// A name without a domain is looked up in the current user's domain.
    /// Throws if the gMSA can't be found.
    /// </summary>
    public static string ResolveGmsa(string name)
    {
        name = name.Trim();
        string domain = name.Contains('\\') ? name[..name.IndexOf('\\')] : Environment.UserDomainName;
        // Every trailing $ is trimmed so exactly one is added back below. For example,
        // "DOMAIN\svc-exch$" gives domain "DOMAIN" and sam "svc-exch".
        string sam = (name.Contains('\\') ? name[(name.IndexOf('\\') + 1)..] : name).TrimEnd('$');

        // gMSA names are cut to fit their 15-char NT name -- try the given name
        // exactly, then the name that would actually be in AD.
        var names = new List<string> { sam };
        // For example, "svc-exchange-renew" (18 characters) is also tried as "svc-exchange-re".
        if (sam.Length > 15)
            names.Add(sam[..15]);

        foreach (var candidate in names)
        {
            try
            {
                var ntAccount = new NTAccount(domain, candidate + "$");
                var sid = (SecurityIdentifier)ntAccount.Translate(typeof(SecurityIdentifier));
                // Translating the SID back gives the name as the directory holds it, not as it was
                // typed.
                return ((NTAccount)sid.Translate(typeof(NTAccount))).Value;
            }
            catch (IdentityNotMappedException) { }
        }

        throw new InvalidOperationException($"AD has no account {domain}\\{sam}$." +
            (sam.Length > 15 ? $" gMSA names are cut to 15 characters ({sam[..15]}$), and that wasn't found either." : "") +
            " Use Create gMSA to set one up, or check the name with Get-ADServiceAccount (its SamAccountName).");
    }

    /// <summary>
    /// Kicks the task off now (Schedule.Service Run), in the task's own run-as
    /// identity -- so this works the same whether it's the gMSA (no password) or
    /// an account with a password.
    /// </summary>
    public static void RunNow()
    {
        // If the flag file can't be written, the run still starts.
        try { File.WriteAllText(RenewalRunner.CheckFlag, DateTime.Now.ToString("s")); } catch { }

        dynamic folder = Folder();
        dynamic task = folder.GetTask(TaskName);
        // This returns once the task has been started, not when it finishes.
        task.Run(null);
        Log.Info($"Started '{TaskName}'. Its log lines go to {Log.LogDirectory}.");
    }

    /// <summary>
    /// The standard codes Task Scheduler hands back as LastTaskResult; returns
    /// "succeeded" for 0, and the raw hex for anything unrecognised.
    /// </summary>
    public static string ResultText(int code) => (uint)code switch
    {
        0 => "succeeded",
        0x00000001 => "finished with errors (see the log)",
        0x00041300 => "ready",
        0x00041301 => "running",
        0x00041303 => "hasn't run yet",
        0x8007052E => "couldn't log on: for a gMSA, check this computer is allowed to retrieve its password and it has 'Log on as a batch job'",
        0x80070569 => "the account isn't allowed to log on as a batch job here",
        0x800710E0 => "was refused by the operator or administrator",
        _ => $"returned 0x{code:X8}"
    };

    /// <summary>
    /// Each call opens a fresh connection to the local service and returns the root folder, where
    /// TaskName is registered.
    /// </summary>
    private static dynamic Folder()
    {
        var type = Type.GetTypeFromProgID("Schedule.Service") ?? throw new InvalidOperationException("Task Scheduler isn't available.");
        dynamic service = Activator.CreateInstance(type)!;
        service.Connect();
        return service.GetFolder("\\");
    }
}

/// <summary>
/// A summary of the renewal task and how its last run went. The run times are
/// null when Task Scheduler has none to report.
/// </summary>
public sealed record RenewalTaskInfo(
    string Principal,
    bool IsGmsa,
    DateTime? LastRun,
    int LastResult,
    DateTime? NextRun,
    string State,
    string Command)
{
    public string LastResultText => RenewalTask.ResultText(LastResult);
}
