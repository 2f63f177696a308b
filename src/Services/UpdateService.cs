using System.IO;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text.Json.Serialization;
using ExchangeCertManager.Models;
using Microsoft.Win32;

namespace ExchangeCertManager.Services;

/// <summary>The version description published with each build.</summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// Each field defaults to an empty string, so a field missing from the JSON reads as "" rather
    /// than null. IsSha256 then rejects an empty checksum, and an empty File falls back to the
    /// default EXE name.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("published")] public string Published { get; set; } = "";

    /// <summary>The publish date in the local format - shown so it's easy to tell
    /// when a build went up.</summary>
    public string PublishedText =>
        DateTimeOffset.TryParse(Published, out var d) ? d.ToLocalTime().ToString("d MMMM yyyy") : "";
}

/// <summary>
/// Checks for and applies updates: a version.json plus one exe per version,
/// all on the downloads site.
/// </summary>
public static class UpdateService
{
    /// <summary>The running app's own version.</summary>
    public static Version Current { get; } =
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    private const string Base = "https://downloads.eldaza.com/exchange-cert-manager";
    private const string LatestUrl = Base + "/latest/version.json";

    /// <summary>Where to send people to grab the files by hand, e.g. if the checksum
    /// won't match or the app lives somewhere it can't overwrite.</summary>
    public const string DownloadsPage = "https://downloads.eldaza.com/#exchange-cert-manager";

    /// <summary>True when this copy was installed by the MSI, as recorded in the
    /// machine policy key.</summary>
    public static bool InstalledByMsi => Policy("InstalledBy") == "MSI";

    /// <summary>True when the installer turned background checks off.</summary>
    public static bool UpdatesManaged => Policy("Updates") == "0";

    /// <summary>Reads one of this build's policies. Null when there isn't one - which
    /// is the normal case, since only an installer or an admin creates it.</summary>
    private static string? Policy(string name)
    {
        // Any failure to open or read the key counts as "no policy", the same as a key that isn't
        // there.
        try
        {
            // The 64-bit view is asked for explicitly, so a 32-bit and a 64-bit process read the
            // same key.
            using var key = RegistryKey
                .OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey("SOFTWARE\\EldaZa Consulting\\Exchange Certificate Manager");
            return key?.GetValue(name)?.ToString();
        }
        catch { return null; }
    }

    /// <summary>The version as shown to people: three parts, so a build that only
    /// ever bumps Major.Minor doesn't say "0" at the end.</summary>
    public static string CurrentText => Current.ToString(3);

    // One client for everything here - the version check and the download - so they
    // send the same User-Agent and can't drift apart.
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // The version check and the download share this timeout, so it is sized for the download.
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("ExchangeCertManager/" + CurrentText);
        return c;
    }

    /// <summary>
    /// Asks for version.json and returns its description when it's newer than the running copy, or null when it
    /// isn't. Throws when it can't be reached or read - it's only ever called when
    /// someone asks, so a quiet failure isn't the right behaviour.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, LatestUrl);
        // Ask any cache on the way not to serve a stored answer without checking
        // with the origin first, so a check just after a publish doesn't see the
        // old version.json and report "no update".
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();
        // Deserialize returns null for a body of just "null", which is turned into an error here
        // rather than a "no update" result.
        var info = System.Text.Json.JsonSerializer.Deserialize<UpdateInfo>(await resp.Content.ReadAsStringAsync(ct))
                   ?? throw new InvalidDataException("The version information couldn't be read.");
        if (!Version.TryParse(info.Version, out var latest))
            throw new InvalidDataException($"The published version \"{info.Version}\" isn't a version number.");
        return Normalise(latest) > Normalise(Current) ? info : null;
    }

    /// <summary>Three parts at minimum - treating build 0 and -1 as the same, since a
    /// two-part published version otherwise compares as lower than "0.0.0"... and
    /// one part as lower than no part, and down it goes.</summary>
    private static Version Normalise(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0));

    /// <summary>Where the loaded application lives - the EXE, or null when running
    /// under dotnet.</summary>
    public static string? ExePath => Environment.ProcessPath is { } p &&
                                     p.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                                     !Path.GetFileNameWithoutExtension(p).Equals("dotnet", StringComparison.OrdinalIgnoreCase)
        ? p
        : null;

    /// <summary>
    /// Downloads the new EXE, checks its SHA-256 against the published one, and swaps
    /// it in. The running file can't be overwritten while it's running, but it CAN be
    /// renamed out of the way, so the new copy lands beside it and takes its name -
    /// the old one is kept as ExchangeCertManager.exe.old until the next start.
    /// Returns the path to relaunch.
    /// </summary>
    public static async Task<string> DownloadAndInstallAsync(UpdateInfo info,
        IProgress<(string Status, double? Percent)>? progress = null, CancellationToken ct = default)
    {
        // ExePath is null when running under dotnet or from a non-EXE host, since there is no
        // single file to swap.
        var exe = ExePath ?? throw new InvalidOperationException(
            "This copy can't update itself. Download the new version from downloads.eldaza.com.");
        // Refuse to install what can't be checked. The checksum is the whole guarantee
        // that what we're about to put on an Exchange administrator's machine is what
        // was published - so "the manifest didn't say what it was, so we skipped the
        // check" is not an acceptable outcome of a successful download.
        if (!IsSha256(info.Sha256))
            throw new InvalidDataException(
                "The published version has no SHA-256 checksum, so it wasn't installed. " +
                "Download it from downloads.eldaza.com instead.");
        // GetFileName keeps only the last segment of the published name, so a name with folders in
        // it can't point the download outside the version's folder.
        var name = string.IsNullOrWhiteSpace(info.File) ? "ExchangeCertManager.exe" : Path.GetFileName(info.File);
        // Both segments are escaped, so a slash or space in the version or name can't change the
        // path's shape.
        var url = $"{Base}/{Uri.EscapeDataString(info.Version)}/{Uri.EscapeDataString(name)}";
        var dir = Path.GetDirectoryName(exe)!;
        // The download lands beside the EXE, so the final File.Move is a rename within one folder.
        var incoming = exe + ".new";
        var old = exe + ".old";

        progress?.Report(("Downloading version " + info.Version + "…", 0));
        Log.Info("Update: downloading " + url);
        try
        {
            // If the download fails partway, the partial .new is left behind. It is overwritten by
            // FileMode.Create on the next try, or removed by CleanUpAsync at the next start.
            using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
            resp.EnsureSuccessStatusCode();
            var total = resp.Content.Headers.ContentLength;
            await using var src = await resp.Content.ReadAsStreamAsync(ct);
            await using var dst = new FileStream(incoming, FileMode.Create, FileAccess.Write, FileShare.None);
            var buffer = new byte[81920];
            long done = 0;
            var lastPercent = -1;
            int read;
            while ((read = await src.ReadAsync(buffer, ct)) > 0)
            {
                await dst.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                if (total is > 0)
                {
                    // Example: 5 MB done of 20 MB gives 25. A report goes out only when this whole
                    // number changes, so there are at most about 101 reports. With no length, or a
                    // length of 0, only the first 0% report is sent.
                    var p = (int)(done * 100 / total.Value);
                    if (p != lastPercent)
                    {
                        lastPercent = p;
                        progress?.Report(($"Downloading version {info.Version}… {done / 1048576.0:0.0} of {total.Value / 1048576.0:0.0} MB", p));
                    }
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // The app is somewhere a standard user can't write, such as Program Files.
            // Say what's actually going on, and what to do instead.
            throw new UnauthorizedAccessException(
                $"Can't write to {dir}. Use File > Install, or copy the app to a folder you can write to, and run it from there.");
        }

        progress?.Report(("Checking the SHA-256…", null));
        string actual;
        // The using block closes the file before the delete or move below, which would fail while
        // it's still open.
        await using (var fs = File.OpenRead(incoming))
        {
            var hash = await SHA256.HashDataAsync(fs, ct);
            // Lowercase here only affects what gets logged and shown. The check below ignores
            // case, so a published checksum in uppercase still matches.
            actual = Convert.ToHexString(hash).ToLowerInvariant();
        }
        if (!actual.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            TryDelete(incoming);
            throw new InvalidDataException(
                $"The download didn't match the published SHA-256 (expected {info.Sha256}, got {actual}), so it wasn't installed.");
        }
        Log.Info("Update: SHA-256 matches (" + actual + ")");

        progress?.Report(("Installing…", null));
        // File.Move won't overwrite an existing file, so a .old left over from an earlier update
        // must go first.
        TryDelete(old);
        File.Move(exe, old);               // a running exe can be renamed...
        try
        {
            File.Move(incoming, exe);      // ...so the new one can take its place.
        }
        catch
        {
            // This puts the original name back, so a failed swap leaves the running EXE where it
            // was and the verified .new still beside it.
            File.Move(old, exe);           // put the old one back if that didn't work.
            throw;
        }
        Log.Success($"Updated to version {info.Version}. The previous version is kept as {Path.GetFileName(old)} until the next start.");
        // The installed copy and the renewal-task copy are copies of this -
        // update them too, or the app started from there is now the OLD one.
        UpdateOtherCopies(exe);
        return exe;
    }

    /// <summary>Keeps the other copies of the app current - the installed one and the
    /// renewal-task copy - so the app has ONE version no matter which shortcut
    /// started it.</summary>
    private static void UpdateOtherCopies(string updatedExe)
    {
        // Empty and missing paths are skipped. Paths are compared in full form and
        // case-insensitively, so the file just updated is never copied onto itself, and a copy
        // listed twice is copied only once.
        foreach (var other in new[] { AppPaths.InstalledExe, RenewalTask.Info()?.Command ?? "" }
                     .Where(p => p.Length > 0 && File.Exists(p))
                     .Select(Path.GetFullPath)
                     .Where(p => !p.Equals(Path.GetFullPath(updatedExe), StringComparison.OrdinalIgnoreCase))
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                File.Copy(updatedExe, other, overwrite: true);
                Log.Info("Also updated " + other);
            }
            catch (Exception e)
            {
                // Not fatal - the app that just updated will still work. Only the
                // other copy stays behind, and now it's a known, fixable fact.
                Log.Warn($"Couldn't update {other} ({e.Message}). Update it from there, or copy the new EXE over it.");
            }
        }
    }

    /// <summary>Starts the updated copy, and the caller shuts this one down.</summary>
    public static void Restart(string exe)
    {
        // The working directory is the EXE's own folder rather than this process's, which might be
        // elsewhere.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(exe)!,
        });
    }

    /// <summary>Best-effort removal of the .old and .new files kept from the last update -
    /// never worth a dialog, since it just needs the old copy to have exited first.</summary>
    public static async Task CleanUpAsync()
    {
        if (ExePath is not { } exe) return;
        foreach (var leftover in new[] { exe + ".old", exe + ".new" })
        {
            // This tries up to 10 times, 1 second apart: about 10 seconds for the previous process
            // to exit and let go of the file.
            for (var i = 0; i < 10 && File.Exists(leftover); i++)
            {
                if (TryDelete(leftover)) break;
                await Task.Delay(1000);
            }
        }
    }

    /// <summary>
    /// 64 hex characters is 32 bytes, the size of a SHA-256 hash. Uppercase and lowercase are both
    /// accepted.
    /// </summary>
    private static bool IsSha256(string s) => s.Length == 64 && s.All(char.IsAsciiHexDigit);

    private static bool TryDelete(string path)
    {
        // Returns true when the file is already gone, so CleanUpAsync stops retrying.
        try { if (File.Exists(path)) File.Delete(path); return true; }
        catch { return false; }
    }

    /// <summary>Open a URL in the default browser.</summary>
    public static void OpenUrl(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception e) { Log.Warn($"Couldn't open {url}: {e.Message}"); }
    }
}
