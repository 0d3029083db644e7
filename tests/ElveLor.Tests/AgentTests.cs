using System.Runtime.InteropServices;
using ElveLor.Models;
using ElveLor.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;
using Xunit;

namespace ElveLor.Tests;

public class AgentTests
{
    [Fact]
    public async Task Start_RunsTheWorkerWhichRegistersAndLogs()
    {
        await using var standIn = await StandIn.StartAsync();
        using var host = Program.CreateHost(new[] { "--ApiUrl", standIn.Url, "--UpdateUrl", standIn.Url, "--MonitoringInterval", "200" });
        Assert.Single(host.Services.GetServices<IHostedService>().OfType<AgentWorker>());

        await host.StartAsync();
        await StandIn.WaitFor(() => standIn.Sent("metrics").Count > 0);
        await host.StopAsync();

        Assert.Single(standIn.Sent("registration"));
        string logsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElveLor", "logs");
        string log = Directory.GetFiles(logsDir, "agent-*.log").Max()!;
        using var reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        Assert.Contains("Agent worker started", reader.ReadToEnd());
    }

    [Fact]
    public async Task Metrics_CarryTheMachinesFigures()
    {
        await using var standIn = await StandIn.StartAsync();
        var worker = standIn.Worker();
        await worker.StartAsync(CancellationToken.None);
        await StandIn.WaitFor(() => standIn.Sent("metrics").Count >= 2);
        await worker.StopAsync(CancellationToken.None);

        var registration = standIn.Sent("registration")[0]!;
        Assert.Equal(RuntimeInformation.OSDescription, (string?)registration["osName"]);
        Assert.Equal(Environment.OSVersion.Version.ToString(), (string?)registration["osVersion"]);

        var metrics = standIn.Sent("metrics");
        var first = metrics[0]!;
        Assert.Equal(standIn.Device.Id, (string?)first["deviceId"]);
        Assert.Equal(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes, (long)first["memoryTotal"]!);
        var root = new DriveInfo("/");
        Assert.True((long)first["diskTotal"]! >= root.TotalSize);
        Assert.InRange((long)first["diskUsed"]!, 1, (long)first["diskTotal"]!);
        Assert.True((long)metrics[^1]!["networkTxBytes"]! > (long)first["networkTxBytes"]!);
        Assert.True((long)metrics[^1]!["networkRxBytes"]! > (long)first["networkRxBytes"]!);
    }

    [Fact]
    public async Task Relay_QueuesRegistrationForPolling_AndMergesCommands()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = new ApiClient(standIn.Config(relay: true));

        Assert.True(await client.RegisterDeviceAsync(new DeviceRegistration { macAddress = "02:00:00:00:00:01" }));
        Assert.Equal(standIn.Device.Id, client.DeviceId);

        standIn.Device.Commands.Add("REBOOT");
        standIn.Device.RelayCommands.AddRange(new[] { "REBOOT", "UPDATE_AGENT" });
        var (success, commands) = await client.SendMetricsAsync(new AgentMetrics { deviceId = client.DeviceId });

        Assert.True(success);
        Assert.Equal(new[] { "REBOOT", "UPDATE_AGENT" }, commands);
        Assert.Empty(standIn.Device.RelayCommands);
    }

    [Fact]
    public async Task LaterStart_RefreshesTheSameRecord()
    {
        await using var standIn = await StandIn.StartAsync();
        var first = standIn.Worker();
        await first.StartAsync(CancellationToken.None);
        await StandIn.WaitFor(() => standIn.Sent("metrics").Count > 0);
        await first.StopAsync(CancellationToken.None);

        // A new ApiClient reads the saved credentials, as the next start of the service does
        var client = new ApiClient(standIn.Config());
        Assert.Equal(standIn.Device.Id, client.DeviceId);
        var second = standIn.Worker(client);
        await second.StartAsync(CancellationToken.None);
        await StandIn.WaitFor(() => standIn.Sent("registration").Count == 2);
        await second.StopAsync(CancellationToken.None);

        Assert.Single(standIn.Store.Devices);
    }

    [Fact]
    public async Task DeletedDevice_RegistersAgainAndResendsInventory()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = new ApiClient(standIn.Config());
        var worker = standIn.Worker(client);
        await worker.StartAsync(CancellationToken.None);
        await StandIn.WaitFor(() => standIn.Sent("metrics").Count > 0);

        string oldId = standIn.Device.Id;
        standIn.Store.Devices.Clear();
        await StandIn.WaitFor(() => standIn.Store.Devices.Values.Any(d => d.Sent("software").Count > 0));
        await worker.StopAsync(CancellationToken.None);

        Assert.NotEqual(oldId, standIn.Device.Id);
        Assert.Equal(standIn.Device.Id, new ApiClient(standIn.Config()).DeviceId);
    }

    [Fact]
    public async Task TrayTrigger_ResendsInventoryAndIsConsumed()
    {
        string trigger = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElveLor", "logs", "force_update.trigger");
        await using var standIn = await StandIn.StartAsync();
        var worker = standIn.Worker();
        await worker.StartAsync(CancellationToken.None);
        // At start and in the first cycle; then only on the trigger (or after 6 hours)
        await StandIn.WaitFor(() => standIn.Sent("metrics").Count >= 2);
        Assert.Equal(2, standIn.Sent("software").Count);

        Directory.CreateDirectory(Path.GetDirectoryName(trigger)!);
        File.WriteAllText(trigger, "");
        await StandIn.WaitFor(() => standIn.Sent("update-status").Count == 3);
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal(3, standIn.Sent("software").Count);
        Assert.False(File.Exists(trigger));
    }

    [Fact]
    public async Task UpdateAgent_DownloadsANewerVersionOnly()
    {
        string tempDir = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName)!, "Temp");
        string newExe = Path.Combine(tempDir, "ElveLor_Update.exe"), script = Path.Combine(tempDir, "update_agent.bat");
        Directory.CreateDirectory(tempDir);
        File.Delete(newExe);
        File.Delete(script);
        await using var standIn = await StandIn.StartAsync();
        standIn.WriteFile("agent/windows/version.txt", "1.0.0\n");
        standIn.WriteFile("agent/windows/ElveLor.exe", "new agent");
        var worker = standIn.Worker();
        await worker.StartAsync(CancellationToken.None);
        // The first cycle has checked the equal version
        await StandIn.WaitFor(() => standIn.Sent("metrics").Count >= 2);
        Assert.False(File.Exists(newExe));

        standIn.WriteFile("agent/windows/version.txt", "1.0.1\n");
        standIn.Device.Commands.Add("UPDATE_AGENT");
        await StandIn.WaitFor(() => File.Exists(script));
        await worker.StopAsync(CancellationToken.None);

        Assert.Equal("new agent", File.ReadAllText(newExe));
        Assert.Contains($"copy /Y \"{newExe}\"", File.ReadAllText(script));
        File.Delete(newExe);
        File.Delete(script);
        if (!Directory.EnumerateFileSystemEntries(tempDir).Any()) Directory.Delete(tempDir);
    }

    [Fact]
    public async Task InstallDiscoveryBridge_DownloadsTheInstaller()
    {
        // Downloaded into the agent's own folder, not into the shared temp folder
        string tempDir = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule!.FileName)!, "Temp");
        string installer = Path.Combine(tempDir, "DiscoveryBridgeInstaller.exe");
        if (File.Exists(installer)) File.Delete(installer);
        await using var standIn = await StandIn.StartAsync();
        standIn.WriteFile("discovery/DiscoveryBridgeInstaller.exe", "bridge installer");
        var worker = standIn.Worker();
        await worker.StartAsync(CancellationToken.None);
        await StandIn.WaitFor(() => standIn.Sent("metrics").Count > 0);

        standIn.Device.Commands.Add("INSTALL_DISCOVERY_BRIDGE");
        await StandIn.WaitFor(() => File.Exists(installer));
        await worker.StopAsync(CancellationToken.None);

        await StandIn.WaitFor(() => { try { return File.ReadAllText(installer) == "bridge installer"; } catch (IOException) { return false; } });
        File.Delete(installer);
        if (!Directory.EnumerateFileSystemEntries(tempDir).Any()) Directory.Delete(tempDir);
    }

    [Fact]
    public async Task Configuration_AndOfflineSignal()
    {
        await using var standIn = await StandIn.StartAsync();
        var client = new ApiClient(standIn.Config());
        Assert.Null(await client.GetConfigurationAsync<JObject>());
        Assert.True(await client.RegisterDeviceAsync(new DeviceRegistration()));

        standIn.Device.Config = System.Text.Json.Nodes.JsonNode.Parse("{\"scanInterval\": 30}");
        var config = await client.GetConfigurationAsync<JObject>();
        Assert.Equal(30, (int)config!["scanInterval"]!);

        Assert.True(await client.GoOfflineAsync());
        Assert.Single(standIn.Device.Sent("offline"));
    }

    [Fact]
    public async Task Registration_FailsOnAWrongTokenAndWithTheServerDown()
    {
        await using (var standIn = await StandIn.StartAsync(token: "right"))
        {
            Assert.False(await new ApiClient(standIn.Config(token: "wrong")).RegisterDeviceAsync(new DeviceRegistration()));
            Assert.Empty(standIn.Store.Devices);
            Assert.True(await new ApiClient(standIn.Config(token: "right")).RegisterDeviceAsync(new DeviceRegistration()));
        }

        // The stand-in is stopped now: nothing answers at its address
        var standInGone = await StandIn.StartAsync();
        await standInGone.DisposeAsync();
        var client = new ApiClient(standInGone.Config());
        Assert.False(await client.RegisterDeviceAsync(new DeviceRegistration()));
        Assert.Equal(string.Empty, client.DeviceId);
        Assert.Equal((false, null), await client.SendMetricsAsync(new AgentMetrics()));
    }
}
