using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace ExchangeCertManager.Services;

/// <summary>
/// Where the app is installed and keeps what it needs across runs. Shared state goes under ProgramData,
/// readable by administrators and SYSTEM only.
/// </summary>
public static class AppPaths
{
    public static string ProgramData { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ExchangeCertManager");

    public static string InstallDirectory { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "AlteVan", "Exchange Certificate Manager");

    public static string InstalledExe { get; } = Path.Combine(InstallDirectory, "ExchangeCertManager.exe");

    public static string UserSettings { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ExchangeCertManager", "settings.json");

    /// <summary>
    /// Normalises relative paths, and compares case-insensitively as Windows paths are.
    /// </summary>
    public static bool IsInstalledCopy(string? exe) =>
        exe is not null && string.Equals(Path.GetFullPath(exe), InstalledExe, StringComparison.OrdinalIgnoreCase);

    /// <summary>Creates a folder the task can trust, or locks down one that is already there: admins and SYSTEM
    /// have full control, nobody else gets anything.</summary>
    public static void EnsureSecureDirectory(string path)
    {
        var dir = new DirectoryInfo(path);

        var security = new DirectorySecurity();
        // Protected with no inheritance, so no rule from the parent folder carries over.
        security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        // Inherit flags give files and subfolders, such as Logs, the same two entries.
        foreach (var sid in new[] { WellKnownSidType.BuiltinAdministratorsSid, WellKnownSidType.LocalSystemSid })
            security.AddAccessRule(new FileSystemAccessRule(
                new SecurityIdentifier(sid, null), FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));

        // A folder that is already there may have been made first by anyone, so it gets the same entries and
        // Administrators as its owner in place of whatever it had.
        if (dir.Exists)
        {
            security.SetOwner(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null));
            dir.SetAccessControl(security);
            return;
        }

        dir.Create(security);
    }
}
