/*
 * Fetches a JSON version file and compares its version field with the running assembly's version.
 * Only when the remote version is newer does it return that version, with a download address
 * resolved against the version file's location. Applying an update downloads the new executable
 * into a temp folder and writes a batch script that copies it over the current executable,
 * relaunches it, and deletes the download and the script itself. It then starts that script
 * hidden.
 */
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace CopyMoveTool.Services;

public class UpdateService
{
    // COPYMOVETOOL_UPDATE_URL points the check at another version file, such as a local server.
    private static string VersionUrl =>
        Environment.GetEnvironmentVariable("COPYMOVETOOL_UPDATE_URL")
        ?? "https://updates.example/downloads/doomycopy/version.json";
    private static readonly HttpClient Http = new HttpClient();

    /// <summary>
    /// Falls back to 0.0.0 when the assembly has no version, so any parsable remote version counts
    /// as newer.
    /// </summary>
    public static Version CurrentVersion =>
        System.Reflection.Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);

    public record UpdateInfo(string LatestVersion, string DownloadUrl);

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(VersionUrl);
            using var doc = JsonDocument.Parse(json);
            var latest = doc.RootElement.GetProperty("version").GetString() ?? "0.0.0";
            var url = doc.RootElement.GetProperty("url").GetString()
                      ?? "/downloads/doomycopy/RaldavioCopy.exe";

            if (!Version.TryParse(latest, out var latestVer))
                return null;

            if (latestVer <= CurrentVersion)
                return null;

            // A relative url is resolved against the version file's address, while an absolute one
            // replaces it.
            var fullUrl = new Uri(new Uri(VersionUrl), url).ToString();
            return new UpdateInfo(latest, fullUrl);
        }
        catch
        {
            // Any failure, such as a network error, malformed JSON or a missing version or url
            // property, is reported as no update.
            return null;
        }
    }

    public async Task DownloadAndApplyUpdateAsync(UpdateInfo info)
    {
        var currentExePath = Process.GetCurrentProcess().MainModule!.FileName;
        var tempDir = Path.Combine(Path.GetTempPath(), "RaldavioCopyUpdate");
        Directory.CreateDirectory(tempDir);

        var newExePath = Path.Combine(tempDir, "RaldavioCopy.new.exe");
        var scriptPath = Path.Combine(tempDir, "apply-update.bat");

        var exeBytes = await Http.GetByteArrayAsync(info.DownloadUrl);
        await File.WriteAllBytesAsync(newExePath, exeBytes);

        // Percent signs are doubled so that cmd does not read parts of the paths as variables.
        var batchNewExePath = newExePath.Replace("%", "%%");
        var batchCurrentExePath = currentExePath.Replace("%", "%%");

        // The script waits by pinging loopback and retries a failing copy up to twenty times; even
        // if every attempt fails, it still starts the executable and deletes the download.
        var script = $"""
            @echo off
            set retries=0
            :retrycopy
            ping 127.0.0.1 -n 2 > nul
            copy /y "{batchNewExePath}" "{batchCurrentExePath}" > nul 2>&1
            if errorlevel 1 (
                set /a retries+=1
                if %retries% lss 20 goto retrycopy
            )
            start "" "{batchCurrentExePath}"
            del "{batchNewExePath}"
            del "%~f0"
            """;

        // cmd reads a batch file in the console's OEM code page, so accented paths are written in it.
        await File.WriteAllTextAsync(scriptPath, script,
            Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage));
        Process.Start(new ProcessStartInfo
        {
            FileName = scriptPath,
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
        });
    }
}
