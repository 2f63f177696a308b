using System.Collections.ObjectModel;
using System.IO;
using System.Windows;

namespace ExchangeCertManager.Services;

/// <summary>One thing the app did or noticed. <see cref="TimeText"/>/<see cref="LevelText"/> are for the viewer and the file.</summary>
public sealed record LogEntry(DateTime Time, LogLevel Level, string Message)
{
    public string TimeText => Time.ToString("HH:mm:ss");
    public string LevelText => Level.ToString().ToUpperInvariant();
}

/// <summary>
/// What the app did this session: connections, certificate imports, renewals. Every entry goes to the
/// Logs tab and to a dated file under ProgramData, so a scheduled run is still traceable the next morning.
/// </summary>
public static class Log
{
    public static string LogDirectory { get; } = Path.Combine(AppPaths.ProgramData, "Logs");

    public static ObservableCollection<LogEntry> Entries { get; } = new();

    private static readonly object FileLock = new();

    public static void Info(string message) => Write(LogLevel.Info, message);
    public static void Success(string message) => Write(LogLevel.Success, message);
    public static void Warn(string message) => Write(LogLevel.Warning, message);
    public static void Error(string message) => Write(LogLevel.Error, message);

    public static void Write(LogLevel level, string message)
    {
        var entry = new LogEntry(DateTime.Now, level, message);

        try
        {
            lock (FileLock)
            {
                // The first write creates ProgramData with its locked-down permissions. Creating
                // Logs alone would also create the parent, with default permissions.
                if (!Directory.Exists(LogDirectory)) AppPaths.EnsureSecureDirectory(AppPaths.ProgramData);
                Directory.CreateDirectory(LogDirectory);
                // The file name is taken at write time, so a new file starts at local midnight.
                File.AppendAllText(Path.Combine(LogDirectory, $"{DateTime.Now:yyyy-MM-dd}.log"),
                    $"{entry.Time:yyyy-MM-dd HH:mm:ss} [{entry.LevelText}] {message}{Environment.NewLine}");
            }
        }
        catch { /* logging must never break the works */ }

        // Without a WPF application the entry goes to the file only.
        var app = Application.Current;
        if (app?.Dispatcher is null) return;

        // The collection feeds the viewer, so it may change only on the UI thread. Other threads
        // queue the add.
        if (app.Dispatcher.CheckAccess()) Add(entry);
        else app.Dispatcher.BeginInvoke(() => Add(entry));
    }

    private static void Add(LogEntry entry)
    {
        // Only the newest 2000 entries stay in memory, oldest dropped first. The file keeps
        // everything.
        Entries.Add(entry);
        while (Entries.Count > 2000) Entries.RemoveAt(0);
    }
}
