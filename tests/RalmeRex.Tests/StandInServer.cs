using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace RalmeRex.Tests;

// Starts the Office 365 stand-in (stubs/Office365StandIn) on a free loopback port for the tests that
// migrate, and points the program's one setting (NORDELIX_MICROSOFT_URL) at it.
// HTTPS uses the certificate that .ci/run made and trusted (O365_STANDIN_CERT, else /var/tmp/o365-standin).
public sealed class StandInServer : IAsyncLifetime
{
    private Process? _process;
    public string BaseUrl { get; private set; } = "";
    public string DataFolder { get; } = Path.Combine(Path.GetTempPath(), "o365-standin-tests-" + Guid.NewGuid().ToString("N"));

    public const string Admin = "admin@contoso.onmicrosoft.com";
    public const string Adele = "adele@contoso.onmicrosoft.com";
    public const string Lee = "lee@contoso.onmicrosoft.com";
    public const string Group = "sales@contoso.onmicrosoft.com";
    public const string TenantId = "7d3c0f8e-5a41-4c1b-9e2f-0a6b2c4d8e10";
    public const string ClientId = "11111111-2222-3333-4444-555555555555";
    public const string ClientSecret = "sTi8Q~StandIn.Contoso.SampleApp.Secret_0";

    public async ValueTask InitializeAsync()
    {
        (_process, BaseUrl) = await StartAsync(DataFolder, throttleEvery: 0);
    }

    // A stand-in on the given data folder; throttleEvery > 0 refuses every N-th write (a forced failure).
    // The program's setting then points at it.
    public static async Task<(Process Process, string Url)> StartAsync(string data, int throttleEvery)
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "RalmeRex.slnx")))
            root = Path.GetDirectoryName(root.TrimEnd('/'))!;
        var dll = Path.Combine(root, "stubs", "Office365StandIn", "bin", "Debug", "net10.0", "Office365StandIn.dll");
        var cert = Environment.GetEnvironmentVariable("O365_STANDIN_CERT") ?? "/var/tmp/o365-standin/standin-cert.pfx";

        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var url = $"https://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}";
        listener.Stop();

        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var arg in new[] { dll, "--urls", url, "--data", data, "--cert", cert, "--throttle-every", throttleEvery.ToString() })
            start.ArgumentList.Add(arg);
        var process = Process.Start(start)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();

        using var http = new HttpClient();
        for (int i = 0; i < 100; i++)
        {
            try
            {
                await http.GetAsync(url + "/standin/mailboxes");
                break;
            }
            catch (HttpRequestException) when (!process.HasExited)
            {
                await Task.Delay(200);
            }
        }
        Environment.SetEnvironmentVariable("NORDELIX_MICROSOFT_URL", url);
        // The automatic sign-in opens the desktop browser (xdg-open): here the browser stand-in, which signs in at the stand-in.
        var browser = Path.Combine(root, "stubs", "Office365StandIn", "browser");
        if (!(Environment.GetEnvironmentVariable("PATH") ?? "").StartsWith(browser))
            Environment.SetEnvironmentVariable("PATH", browser + ":" + Environment.GetEnvironmentVariable("PATH"));
        return (process, url);
    }

    // What landed in a mailbox: the server's plain listing (folders with their items' subjects).
    public async Task<string> ListAsync(string upn)
    {
        using var http = new HttpClient();
        return await http.GetStringAsync($"{BaseUrl}/standin/mailboxes/{upn}?format=text");
    }

    public ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable("NORDELIX_MICROSOFT_URL", null);
        if (_process is { HasExited: false })
            _process.Kill(entireProcessTree: true);
        _process?.Dispose();
        return ValueTask.CompletedTask;
    }
}

[CollectionDefinition("StandIn")]
public sealed class StandInCollection : ICollectionFixture<StandInServer>
{
}
