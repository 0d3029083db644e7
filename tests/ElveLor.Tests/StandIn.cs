/*
 * Runs the StandInServer in-process for the agent tests and gives them its URL, its DeviceStore, a
 * matching agent configuration and a polling helper. StartAsync must run first, since Url and
 * Store are only set there. Worker wires a real AgentWorker to that server, and Sent reads back
 * what every device posted of one kind.
 */
using ElveLor;
using ElveLor.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using RmmServer;

// The worker, the trigger file, the credentials folder and the working folder are process-wide.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace ElveLor.Tests;

/// <summary>The stand-in server on a free loopback port, with its own files folder and credentials folder.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private WebApplication _app = null!;
    public DeviceStore Store { get; private set; } = null!;
    public string Url { get; private set; } = "";
    public string FilesDir { get; } = Directory.CreateTempSubdirectory("rmmfiles").FullName;

    public static async Task<StandIn> StartAsync(string token = "")
    {
        // ApiClient keeps credentials.json under ApplicationData, which is $XDG_CONFIG_HOME here
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("agentcfg").FullName);
        var standIn = new StandIn();
        // Port 0 lets the system pick a free port, so the real address is only known after
        // startup.
        standIn._app = StandInServer.Build(new[] { "--port", "0", "--files", standIn.FilesDir, "--RegistrationToken", token });
        await standIn._app.StartAsync();
        // Read after StartAsync, because before that Urls holds no bound address.
        standIn.Url = standIn._app.Urls.First();
        standIn.Store = standIn._app.Services.GetRequiredService<DeviceStore>();
        return standIn;
    }

    /// <summary>
    /// With relay set, the agent goes through the "/rmmproxy.php" path on the same server.
    /// </summary>
    public IConfiguration Config(bool relay = false, string token = "") => new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ApiUrl"] = relay ? Url + "/rmmproxy.php" : Url,
            ["UpdateUrl"] = Url,
            ["RegistrationToken"] = token,
            ["MonitoringInterval"] = "200"
        })
        .Build();

    /// <summary>
    /// Both the worker and a default ApiClient use Config() with no relay and an empty token.
    /// </summary>
    public AgentWorker Worker(ApiClient? client = null) =>
        new(Config(), client ?? new ApiClient(Config()), new SystemMonitor(), new SoftwareInventory(), new BackupMonitor());

    /// <summary>
    /// Single throws unless exactly one device has registered.
    /// </summary>
    public Device Device => Store.Devices.Values.Single();

    /// <summary>All that the devices sent of one kind, oldest first.</summary>
    public List<System.Text.Json.Nodes.JsonNode?> Sent(string kind) => Store.Devices.Values.SelectMany(d => d.Sent(kind)).ToList();

    public void WriteFile(string path, string content)
    {
        string full = Path.Combine(FilesDir, path);
        // Creates any parent folders first, so a nested path such as "a/b.txt" can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllText(full, content);
    }

    /// <summary>
    /// Checks the condition every 100 ms, returning at once if it already holds, and throws
    /// TimeoutException once the deadline passes.
    /// </summary>
    public static async Task WaitFor(Func<bool> condition, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) throw new TimeoutException("condition not met in time");
            await Task.Delay(100);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Stops the server before disposing it.
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
