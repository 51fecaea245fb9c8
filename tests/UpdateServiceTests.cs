using System.Net;
using System.Net.Sockets;
using System.Text;
using CopyMoveTool.Services;

namespace CopyMoveTool.Tests;

public class UpdateServiceTests
{
    [Fact]
    public async Task CheckForUpdate_OffersOnlyAHigherVersion_ResolvingItsAddress()
    {
        TcpListener probe = new(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        using HttpListener server = new();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        Environment.SetEnvironmentVariable("COPYMOVETOOL_UPDATE_URL", $"http://127.0.0.1:{port}/updates/version.json");

        async Task<UpdateService.UpdateInfo?> CheckAgainst(string version)
        {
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

        Assert.Equal(new UpdateService.UpdateInfo($"{current.Major + 1}.0.0", $"http://127.0.0.1:{port}/updates/files/new.exe"), offered);
        Assert.Null(await CheckAgainst(current.ToString()));
        Assert.Null(await CheckAgainst("0.0.1"));
        Assert.Null(await CheckAgainst("not-a-version"));
    }
}
