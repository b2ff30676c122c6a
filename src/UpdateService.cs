/*
 * Checks a server-side version-win.json for a newer Windows build and, if one exists, downloads
 * either an installer or a zip, then hands the final step to a hidden cmd script and exits the
 * app. A downloaded URL is used only if it starts with BaseUrl, and the installer wins over the
 * zip. Both scripts poll until this process's PID is gone, then install or copy, restart
 * FlowText.exe and delete themselves.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using System.Windows.Forms;

namespace FlowText.Win;

/// <summary>
/// Prüft beim Server auf neue Versionen und installiert sie — per Installer
/// oder durch Austausch der Programmdateien — mit Neustart.
/// </summary>
public static class UpdateService
{
    /// <summary>
    /// The FLOWTEXT_UPDATE_URL environment variable overrides the built-in server address, which
    /// also changes which download URLs pass the prefix check below.
    /// </summary>
    private static readonly string BaseUrl =
        Environment.GetEnvironmentVariable("FLOWTEXT_UPDATE_URL") ?? "https://lizenz.example/flowtext";
    /// <summary>
    /// One shared client for the version file and for downloads; five minutes allows for large
    /// installers or zips.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    public static string CurrentVersion =>
        typeof(UpdateService).Assembly.GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}" + (v.Build > 0 ? $".{v.Build}" : "") : "0";

    /// <summary>
    /// Gibt null zurück, wenn ein Update gestartet wurde oder keine gültige URL vorliegt;
    /// sonst eine Statusmeldung. Liest version-win.json (url = Zip, setupUrl = Installer).
    /// </summary>
    public static async Task<string?> CheckAndInstallAsync(Action<string> status)
    {
        try
        {
            // The changing query value keeps intermediate caches from serving an older version
            // file.
            var nonce = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var json = await Http.GetStringAsync($"{BaseUrl}/version-win.json?t={nonce}");
            using var doc = JsonDocument.Parse(json);
            // GetProperty throws if "version" or "url" is missing, which ends up as the "Update
            // fehlgeschlagen" message below.
            var version = doc.RootElement.GetProperty("version").GetString() ?? "0";
            var urlString = doc.RootElement.GetProperty("url").GetString() ?? "";
            var setupUrl = doc.RootElement.TryGetProperty("setupUrl", out var sEl)
                ? sEl.GetString() ?? "" : "";
            if (!IsNewer(version, CurrentVersion))
                return $"FlowText ist aktuell ({CurrentVersion}).";

            // Bevorzugt den Installer.
            if (setupUrl.StartsWith(BaseUrl, StringComparison.OrdinalIgnoreCase))
            {
                status($"Lade Update {version} …");
                // Keeps only letters, digits, '.' and '-' so the version can go into a file name,
                // e.g. "1.4/beta" becomes "1.4beta".
                var safeVersion = new string(version.Where(ch => char.IsLetterOrDigit(ch) || ch == '.' || ch == '-').ToArray());
                var setupPath = Path.Combine(Path.GetTempPath(), $"FlowText-Setup-{safeVersion}.exe");
                using var dl = await Http.GetStreamAsync(setupUrl);
                // The file stream is closed in its own block before the installer is started, so
                // the file is complete and not held open.
                using (var f = File.Create(setupPath)) await dl.CopyToAsync(f);

                status("Installiere Update — FlowText startet gleich neu.");
                RunSetupAndRelaunch(setupPath);
                return null;
            }

            // Fallback: Zip-Tausch.
            if (!urlString.StartsWith(BaseUrl, StringComparison.OrdinalIgnoreCase)) return null;

            status($"Lade Update {version} …");
            // A fresh GUID folder per attempt keeps leftovers from earlier runs out of the
            // extraction.
            var workDir = Path.Combine(Path.GetTempPath(), $"flowtext-update-{Guid.NewGuid()}");
            Directory.CreateDirectory(workDir);
            var zipPath = Path.Combine(workDir, "update.zip");
            using (var dl = await Http.GetStreamAsync(urlString))
            using (var f = File.Create(zipPath)) await dl.CopyToAsync(f);

            var extractDir = Path.Combine(workDir, "new");
            ZipFile.ExtractToDirectory(zipPath, extractDir);

            // Ordner mit FlowText.exe finden.
            var exe = Directory.GetFiles(extractDir, "FlowText.exe", SearchOption.AllDirectories)
                               .FirstOrDefault();
            // The search is recursive, so the zip may wrap the files in a subfolder; the first
            // FlowText.exe found sets the source folder.
            if (exe == null) return "Update-Zip enthält keine FlowText.exe.";

            status("Installiere Update — FlowText startet gleich neu.");
            SwapAndRelaunch(Path.GetDirectoryName(exe)!);
            return null;
        }
        catch (Exception ex) { return $"Update fehlgeschlagen: {ex.Message}"; }
    }

    /// <summary>
    /// Compares dot-separated numbers left to right, padding the shorter side with zeros: "v1.10"
    /// vs "1.9" is newer, "1.2" vs "1.2.0" is not, and non-numeric parts count as 0.
    /// </summary>
    private static bool IsNewer(string remote, string local)
    {
        int[] Parse(string s) => s
            .TrimStart('v', 'V')
            .Split('.')
            .Select(p => int.TryParse(p, out var n) ? n : 0).ToArray();
        var a = Parse(remote);
        var b = Parse(local);
        for (var i = 0; i < Math.Max(a.Length, b.Length); i++)
        {
            var x = i < a.Length ? a[i] : 0;
            var y = i < b.Length ? b[i] : 0;
            if (x != y) return x > y;
        }
        return false;
    }

    private static void RunSetupAndRelaunch(string setupPath)
    {
        // The relaunch target is the exe in the current app folder, assumed to keep its location
        // after a silent install.
        var appExe = Path.Combine(AppContext.BaseDirectory, "FlowText.exe");
        var pid = Process.GetCurrentProcess().Id;
        var script = Path.Combine(Path.GetTempPath(), $"flowtext-setup-{pid}.cmd");
        File.WriteAllText(script,
            $"@echo off\r\n" +
            $":wait\r\ntasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul && (timeout /T 1 /NOBREAK >nul & goto wait)\r\n" +
            $"\"{setupPath}\" /VERYSILENT /SUPPRESSMSGBOXES /NORESTART\r\n" +
            $"start \"\" \"{appExe}\"\r\ndel \"{setupPath}\"\r\ndel \"%~f0\"");
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe", Arguments = $"/c \"{script}\"",
            WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true,
        });
        // Exiting lets the script's PID wait loop finish so the installer can replace files in
        // use.
        Application.Exit();
    }

    private static void SwapAndRelaunch(string newDir)
    {
        // Without the trailing backslash, the quoted path works for robocopy and joins cleanly
        // with \FlowText.exe.
        var appDir = AppContext.BaseDirectory.TrimEnd('\\');
        var pid = Process.GetCurrentProcess().Id;
        var script = Path.Combine(Path.GetTempPath(), $"flowtext-swap-{pid}.cmd");
        File.WriteAllText(script,
            $"@echo off\r\n" +
            $":wait\r\ntasklist /FI \"PID eq {pid}\" 2>nul | find \"{pid}\" >nul && (timeout /T 1 /NOBREAK >nul & goto wait)\r\n" +
            $"robocopy \"{newDir}\" \"{appDir}\" /MIR /R:5 /W:1 >nul\r\n" +
            $"start \"\" \"{appDir}\\FlowText.exe\"\r\ndel \"%~f0\"");
        Process.Start(new ProcessStartInfo
        {
            FileName = "cmd.exe", Arguments = $"/c \"{script}\"",
            WindowStyle = ProcessWindowStyle.Hidden, CreateNoWindow = true,
        });
        Application.Exit();
    }
}
