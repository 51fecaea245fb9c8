/*
 * Tests UpdateService against an HttpListener on a free loopback port. The update check should
 * offer only a version above the running one, with the download address resolved against the
 * version file's address. Applying an update should write the downloaded exe and a batch script
 * encoded in the console's OEM code page. The second test sends the temporary folder to a folder
 * with an accented name.
 */
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CopyMoveTool.Services;

namespace CopyMoveTool.Tests;

// Run alone, as the update test below moves the temporary folder for the whole process.
[CollectionDefinition(nameof(UpdateServiceTests), DisableParallelization = true)]
[Collection(nameof(UpdateServiceTests))]
public class UpdateServiceTests : TempTree
{
    /// <summary>
    /// Binding port 0 lets the OS pick a free port, which is released before HttpListener claims
    /// it.
    /// </summary>
    private static HttpListener Serve(out int port)
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        HttpListener server = new();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        return server;
    }

    [Fact]
    public async Task CheckForUpdate_OffersOnlyAHigherVersion_ResolvingItsAddress()
    {
        using HttpListener server = Serve(out int port);
        // The service reads its version-file address from this variable, so it queries the local
        // server.
        Environment.SetEnvironmentVariable("COPYMOVETOOL_UPDATE_URL", $"http://127.0.0.1:{port}/updates/version.json");

        async Task<UpdateService.UpdateInfo?> CheckAgainst(string version)
        {
            // The check starts before the server answers. GetContextAsync then takes its request,
            // and the response is written by hand.
            Task<UpdateService.UpdateInfo?> check = new UpdateService().CheckForUpdateAsync();
            HttpListenerContext context = await server.GetContextAsync();
            Assert.Equal("/updates/version.json", context.Request.Url!.AbsolutePath);
            byte[] body = Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","url":"files/new.exe"}""");
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
            return await check;
        }

        Version current = UpdateService.CurrentVersion;
        UpdateService.UpdateInfo? offered = await CheckAgainst($"{current.Major + 1}.0.0");

        // "files/new.exe" is resolved relative to "/updates/version.json", which gives
        // "/updates/files/new.exe".
        Assert.Equal(new UpdateService.UpdateInfo($"{current.Major + 1}.0.0", $"http://127.0.0.1:{port}/updates/files/new.exe"), offered);
        // An equal version offers nothing, and so do a lower one and one that doesn't parse.
        Assert.Null(await CheckAgainst(current.ToString()));
        Assert.Null(await CheckAgainst("0.0.1"));
        Assert.Null(await CheckAgainst("not-a-version"));
    }

    [Fact]
    public async Task ApplyUpdate_WritesTheScriptInTheConsoleCodePage_SoAccentedPathsSurvive()
    {
        string temp = Directory.CreateDirectory(Path.Combine(Root, "é")).FullName;
        string? previous = Environment.GetEnvironmentVariable("TMPDIR");
        // Path.GetTempPath reads TMPDIR on Unix, so the update files land under the accented
        // folder.
        Environment.SetEnvironmentVariable("TMPDIR", temp);
        try
        {
            using HttpListener server = Serve(out int port);
            Task apply = new UpdateService().DownloadAndApplyUpdateAsync(new("9.0.0", $"http://127.0.0.1:{port}/new.exe"));
            HttpListenerContext context = await server.GetContextAsync();
            await context.Response.OutputStream.WriteAsync(new byte[] { 1, 2, 3 });
            context.Response.Close();
            // Only Windows knows how to start a .bat; here starting it fails after it is written.
            try { await apply; } catch (Win32Exception) { }

            string newExe = Path.Combine(temp, "RaldavioCopyUpdate", "RaldavioCopy.new.exe");
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(newExe));
            // The script is read back in the current culture's OEM code page, the one cmd.exe
            // uses, so the é in the path has to round-trip.
            Encoding console = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            string script = File.ReadAllText(Path.Combine(temp, "RaldavioCopyUpdate", "apply-update.bat"), console);
            Assert.Contains($"copy /y \"{newExe}\"", script);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TMPDIR", previous);
        }
    }
}
