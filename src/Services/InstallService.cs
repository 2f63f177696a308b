using System.Diagnostics;
using System.IO;

namespace ExchangeCertManager.Services;

/// <summary>
/// Installs the app into Program Files: the scheduled task points at a single exe, so it has to live
/// somewhere permanent rather than in whatever folder someone double-clicked.
/// </summary>
public static class InstallService
{
    private static string ShortcutPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonPrograms),
            "Exchange Certificate Manager.lnk");

    public static bool IsInstalled => File.Exists(AppPaths.InstalledExe);

    public static bool IsRunningInstalledCopy => AppPaths.IsInstalledCopy(Environment.ProcessPath);

    /// <summary>Copies the running exe into Program Files and adds a Start menu shortcut. Returns the installed path.</summary>
    public static string Install()
    {
        var source = Environment.ProcessPath
                     ?? throw new InvalidOperationException("Can't find the app's own path.");
        // Already running from Program Files: copying the exe onto itself would fail, so the
        // installed path is returned unchanged.
        if (AppPaths.IsInstalledCopy(source)) return source;

        Directory.CreateDirectory(AppPaths.InstallDirectory);
        // Overwriting lets a newer exe replace the installed copy in place.
        File.Copy(source, AppPaths.InstalledExe, overwrite: true);

        // A missing shortcut is only a warning, because the copy has already succeeded and the
        // scheduled task needs only the exe.
        try { CreateShortcut(); }
        catch (Exception ex) { Log.Warn($"Couldn't add the Start menu shortcut: {ex.Message}"); }

        Log.Success($"Installed to {AppPaths.InstalledExe}, with a Start menu shortcut");
        return AppPaths.InstalledExe;
    }

    private static void CreateShortcut()
    {
        var shellType = Type.GetTypeFromProgID("WScript.Shell")
                        ?? throw new InvalidOperationException("WScript.Shell isn't available.");
        dynamic shell = Activator.CreateInstance(shellType)!;

        dynamic link = shell.CreateShortcut(ShortcutPath);
        link.TargetPath = AppPaths.InstalledExe;
        link.WorkingDirectory = AppPaths.InstallDirectory;
        link.Description = "Exchange Certificate Manager (AlteVan)";
        link.IconLocation = $"{AppPaths.InstalledExe},0";
        link.Save();
    }

    /// <summary>Starts the installed copy and lets the caller exit, so users always end up running it from Program Files.</summary>
    public static void StartInstalledCopy()
    {
        // This goes through the shell, the same way a double-click would start the exe.
        Process.Start(new ProcessStartInfo(AppPaths.InstalledExe) { UseShellExecute = true, WorkingDirectory = AppPaths.InstallDirectory });
    }
}
