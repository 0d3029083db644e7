/*
 * Runs as a hosted background service that registers this Windows machine with a management server
 * and then loops until the host stops it. While a device ID is set, each pass keeps a tray process
 * alive in every active user session, posts metrics and scans logs. Every six hours, or when the
 * tray drops a trigger file, it resends software inventory and checks for a newer agent build.
 * Replies to a metrics post can carry command strings that start a self-update, install or remove
 * a bridge component, schedule a reboot or remove the agent. The ApiClient's device and client IDs
 * are shared state, and registration has to succeed before any metrics are sent.
 */
using Microsoft.Extensions.Hosting;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.InteropServices;
using ElveLor.Models;
using ElveLor.Services;
using Microsoft.Extensions.Configuration;
using ElveLor.Helpers;

namespace ElveLor;

public class AgentWorker : BackgroundService
{
    private readonly IConfiguration _configuration;
    private readonly ApiClient _apiClient;
    private readonly SystemMonitor _systemMonitor;
    private readonly LogMonitor _logMonitor;
    private readonly SoftwareInventory _softwareInventory;
    private readonly BackupMonitor _backupMonitor;
    /// <summary>
    /// Delay between loop passes, in milliseconds, handed straight to Task.Delay.
    /// </summary>
    private readonly int _monitoringInterval;
    private string AgentVersion => Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0";
    /// <summary>
    /// Directory of the running executable, or a fixed Program Files path when MainModule is
    /// unavailable. It holds the Temp folder used for downloads, and the uninstall script removes
    /// it.
    /// </summary>
    private static string AgentDir => Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName) ?? @"C:\Program Files\ElveLor";
    /// <summary>
    /// Base address for version.txt, the agent binary and the bridge installer. The UpdateUrl
    /// configuration key overrides the built-in default.
    /// </summary>
    private string UpdateUrl => _configuration["UpdateUrl"] ?? "https://rmm.agent-vendor.example";
    /// <summary>
    /// Starting at MinValue makes the first loop pass count as more than six hours since the last
    /// check, so an update check runs at once.
    /// </summary>
    private DateTime _lastUpdateCheck = DateTime.MinValue;
    /// <summary>
    /// One timestamp shared by all sessions, so at most one tray relaunch happens per five minutes
    /// across the whole machine. MinValue lets the first relaunch go immediately.
    /// </summary>
    private DateTime _lastTrayRelaunch = DateTime.MinValue;

    public AgentWorker(
        IConfiguration configuration,
        ApiClient apiClient,
        SystemMonitor systemMonitor,
        SoftwareInventory softwareInventory,
        BackupMonitor backupMonitor)
    {
        _configuration = configuration;
        _apiClient = apiClient;
        _systemMonitor = systemMonitor;
        // Created here instead of injected, and it reuses the same ApiClient, so log uploads go
        // out under the same device identity.
        _logMonitor = new LogMonitor(apiClient);
        _softwareInventory = softwareInventory;
        _backupMonitor = backupMonitor;
        // Falls back to 60000 ms, one minute, when the key is missing.
        _monitoringInterval = configuration.GetValue<int>("MonitoringInterval", 60000);
    }

    private string GetClientId()
    {
        // Falls back to the empty GUID string, so the registration payload always has a clientId
        // value even before the client is known.
        return _apiClient.ClientId ?? Guid.Empty.ToString();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        Serilog.Log.Information("Agent worker started");

        // Wire up device deleted event - will trigger re-registration
        _apiClient.DeviceDeleted += async (sender, e) =>
        {
            Serilog.Log.Warning("Device was deleted from server - clearing credentials and re-registering...");
            // Credentials are cleared first so that DeviceId is empty, which sends
            // RegisterDeviceIfNeeded down its new-registration branch instead of the update
            // branch.
            _apiClient.ClearCredentials();
            await RegisterDeviceIfNeeded();
            // Inventory is resent because the server record it belonged to was deleted. The
            // handler reuses the stoppingToken captured from ExecuteAsync.
            await CollectAndSendSoftwareInventory(stoppingToken);
        };

        // Initial device registration
        await RegisterDeviceIfNeeded();

        // Initial software inventory collection
        await CollectAndSendSoftwareInventory(stoppingToken);

        // Only cancellation ends the loop. Any exception thrown in a pass is logged, followed by a
        // short pause before the next pass.
        while (!stoppingToken.IsCancellationRequested)
        {
            try
            {
                // Only collect metrics if device is registered
                if (!string.IsNullOrEmpty(_apiClient.DeviceId))
                {
                    // Order within a pass: tray check, then metrics, then log scan. The metrics
                    // reply may start commands, including one that exits the process.
                    await EnsureTrayIconRunning();
                    await CollectAndSendMetrics(stoppingToken);
                    await _logMonitor.ScanLogsAsync();
                }
                else
                {
                    // Until registration succeeds, each pass only retries registration at the
                    // normal interval.
                    Serilog.Log.Warning("Device not registered yet - skipping metrics collection");
                    // Try to register again
                    await RegisterDeviceIfNeeded();
                }

                // Check if user triggered "Manual Sync / Check Updates" from tray icon
                string triggerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElveLor", "logs", "force_update.trigger");
                // The trigger is only whether the file exists; its content is never read.
                bool forceUpdateTriggered = false;
                if (File.Exists(triggerPath))
                {
                    forceUpdateTriggered = true;
                    // The file is deleted so that one tray request causes one forced check. If
                    // deletion fails the error is ignored, and the file forces another check on
                    // the next pass.
                    try { File.Delete(triggerPath); } catch { }
                    Serilog.Log.Information("Manual update triggered via tray icon flag.");
                }

                // Check for updates periodically (every 6 hours) OR if manual sync requested
                if (forceUpdateTriggered || (DateTime.Now - _lastUpdateCheck) > TimeSpan.FromHours(6))
                {
                    // Inventory is refreshed together with the update check, so a manual sync also
                    // resends software, Windows Update and backup data.
                    await CollectAndSendSoftwareInventory(stoppingToken);
                    await CheckForUpdatesAsync(stoppingToken);
                    // The stamp is set after both calls even if they failed, because each catches
                    // its own exceptions. A check at 08:00 means the next unforced one runs on the
                    // first pass after 14:00.
                    _lastUpdateCheck = DateTime.Now;
                }

                await Task.Delay(_monitoringInterval, stoppingToken);
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in monitoring loop");
                // A fixed 5 s back-off, independent of the configured interval, so a failing pass
                // is retried sooner than a normal one.
                await Task.Delay(5000, stoppingToken); // Wait 5s before retry
            }
        }

        Serilog.Log.Information("Agent worker stopped");
    }

    /// <summary>
    /// Sends a registration on every call; the branch only decides how it is logged. An empty
    /// DeviceId counts as a new registration, otherwise the same payload shape is sent as a
    /// hardware refresh. At startup with stored credentials the refresh branch runs, while in the
    /// loop this method is reached only while DeviceId is empty.
    /// </summary>
    private async Task RegisterDeviceIfNeeded()
    {
        var deviceId = _apiClient.DeviceId;

        if (string.IsNullOrEmpty(deviceId))
        {
            Serilog.Log.Information("Device not registered, registering now...");

            // Get network info
            string? ipAddress = null;
            string? macAddress = null;
            try
            {
                // Keeps interfaces that are up and not loopback, then sorts with key 0 for
                // Ethernet and 1 for everything else. OrderBy is stable, so with Wi‑Fi listed
                // before Ethernet, Ethernet still comes first and Wi‑Fi follows.
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && 
                               n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                    .ToList();
                    
                var networkInterface = interfaces.FirstOrDefault();

                if (networkInterface != null)
                {
                    // Each byte becomes two uppercase hex digits joined by colons, giving for
                    // example "00:1A:2B:3C:4D:5E".
                    macAddress = string.Join(":", networkInterface.GetPhysicalAddress()
                        .GetAddressBytes().Select(b => b.ToString("X2")));

                    var props = networkInterface.GetIPProperties();
                    // Takes the first IPv4 unicast address; it stays null on an interface that
                    // only has IPv6.
                    ipAddress = props.UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        ?.Address.ToString();
                }
            }
            catch (Exception ex)
            {
                // A network lookup failure does not block registration; the IP and MAC are simply
                // sent as null.
                Serilog.Log.Warning(ex, "Could not retrieve network info for registration");
            }

            // Get extended system info from SystemMonitor
            var sysInfo = _systemMonitor.GetExtendedSystemInfo();

            // Type and platform are fixed strings; name and hostname both come from the machine
            // name.
            var registration = new DeviceRegistration
            {
                name = Environment.MachineName,
                hostname = Environment.MachineName,
                type = "WORKSTATION",
                platform = "WINDOWS",
                clientId = GetClientId(),
                ipAddress = ipAddress,
                macAddress = macAddress,
                // Hardware info
                cpuModel = sysInfo.CpuModel,
                ramSize = sysInfo.RamSize,
                ramType = sysInfo.RamType,
                diskType = sysInfo.DiskType,
                osName = sysInfo.OsName,
                osVersion = sysInfo.OsVersion,
                osDisplayVersion = sysInfo.OsDisplayVersion,
                ramSlotsTotal = sysInfo.RamSlotsTotal,
                ramSlotsUsed = sysInfo.RamSlotsUsed,
                diskModel = sysInfo.DiskModel,
                manufacturer = sysInfo.Manufacturer,
                model = sysInfo.Model,
                serialNumber = sysInfo.SerialNumber,
                // Last logged in user
                lastUser = sysInfo.LastUser,
                // Agent version
                agentVersion = AgentVersion
            };

            Serilog.Log.Information("Registering/Updating device with: MAC={MacAddress}, Hostname={Hostname}", macAddress, registration.hostname);
            
            // A failure is only logged. DeviceId stays empty, so the main loop tries again on its
            // next pass.
            var result = await _apiClient.RegisterDeviceAsync(registration);
            if (result)
            {
                Serilog.Log.Information("Device registration/update successful");
            }
            else
            {
                Serilog.Log.Error("Device registration/update failed");
            }
        }
        else
        {
            // The registered branch refreshes hardware, OS and last-user details on the server
            // without changing the device identity.
            Serilog.Log.Information("Device already registered, sending hardware info update...");
            
            // Get network info
            string? ipAddress = null;
            string? macAddress = null;
            try
            {
                var interfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up && 
                               n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .OrderBy(n => n.NetworkInterfaceType == NetworkInterfaceType.Ethernet ? 0 : 1)
                    .ToList();
                    
                var networkInterface = interfaces.FirstOrDefault();

                if (networkInterface != null)
                {
                    macAddress = string.Join(":", networkInterface.GetPhysicalAddress()
                        .GetAddressBytes().Select(b => b.ToString("X2")));

                    var props = networkInterface.GetIPProperties();
                    ipAddress = props.UnicastAddresses
                        .FirstOrDefault(a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        ?.Address.ToString();
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "Could not retrieve network info for update");
            }

            var sysInfo = _systemMonitor.GetExtendedSystemInfo();
            
            // Send hardware update registration to update existing device
            var update = new DeviceRegistration
            {
                name = Environment.MachineName,
                hostname = Environment.MachineName,
                type = "WORKSTATION",
                platform = "WINDOWS",
                clientId = GetClientId(),
                ipAddress = ipAddress,
                macAddress = macAddress,
                cpuModel = sysInfo.CpuModel,
                ramSize = sysInfo.RamSize,
                ramType = sysInfo.RamType,
                diskType = sysInfo.DiskType,
                osName = sysInfo.OsName,
                osVersion = sysInfo.OsVersion,
                osDisplayVersion = sysInfo.OsDisplayVersion,
                ramSlotsTotal = sysInfo.RamSlotsTotal,
                ramSlotsUsed = sysInfo.RamSlotsUsed,
                diskModel = sysInfo.DiskModel,
                manufacturer = sysInfo.Manufacturer,
                model = sysInfo.Model,
                serialNumber = sysInfo.SerialNumber,
                // Last logged in user
                lastUser = sysInfo.LastUser,
                // Agent version
                agentVersion = AgentVersion
            };

            // The result is not checked here; a failed refresh leaves the existing registration as
            // it was.
            await _apiClient.RegisterDeviceAsync(update);
        }
    }

    /// <summary>
    /// Collects metrics, posts them, and acts on command strings returned in the reply. Every
    /// failure is caught and logged so the loop keeps running.
    /// </summary>
    private async Task CollectAndSendMetrics(CancellationToken ct)
    {
        try
        {
            // Cancellation is checked between the collection, build and send stages so that a
            // stopping host does not post a half-built sample.
            if (ct.IsCancellationRequested) return;
            
            // Check if device is registered
            if (string.IsNullOrEmpty(_apiClient.DeviceId))
            {
                Serilog.Log.Debug("Skipping metrics: DeviceId is not set");
                return;
            }
            
            // Collect all metrics
            var cpuUsage = await _systemMonitor.GetCpuUsageAsync();
            var memoryInfo = await _systemMonitor.GetMemoryInfoAsync();
            var diskInfo = await _systemMonitor.GetDiskInfoAsync();
            var networkInfo = await _systemMonitor.GetNetworkInfoAsync();

            if (ct.IsCancellationRequested) return;

            // Create metrics payload
            var metrics = new AgentMetrics
            {
                deviceId = _apiClient.DeviceId,
                hostname = Environment.MachineName,
                timestamp = DateTime.UtcNow,
                cpuUsage = cpuUsage,
                memoryTotal = memoryInfo.Total,
                memoryUsed = memoryInfo.Used,
                memoryUsage = memoryInfo.UsagePercent,
                diskTotal = diskInfo.Total,
                diskUsed = diskInfo.Used,
                diskUsage = diskInfo.UsagePercent,
                networkRxBytes = networkInfo.ReceivedBytes,
                networkTxBytes = networkInfo.TransmittedBytes,
                agentVersion = AgentVersion
            };

            if (ct.IsCancellationRequested) return;

            // Send to backend
            var (success, commands) = await _apiClient.SendMetricsAsync(metrics);
            // Commands are only acted on after a successful post; a failed post drops any commands
            // in the reply.
            if (success)
            {
                Serilog.Log.Debug("Metrics sent successfully");

                // Each command is matched on its own and without regard to case, so one reply can
                // trigger several. They run in this order: update, bridge install, bridge removal,
                // reboot, agent removal.
                if (commands != null && commands.Contains("UPDATE_AGENT", StringComparer.OrdinalIgnoreCase))
                {
                    Serilog.Log.Information("Server requested a Push UPDATE_AGENT command. Triggering update sequence immediately.");
                    // Started on the thread pool and not awaited, so a long download does not hold
                    // up the loop. Exceptions are handled inside CheckForUpdatesAsync.
                    _ = Task.Run(() => CheckForUpdatesAsync(ct), ct);
                }

                if (commands != null && commands.Contains("INSTALL_DISCOVERY_BRIDGE", StringComparer.OrdinalIgnoreCase))
                {
                    Serilog.Log.Information("Comando dal server: installare/aggiornare il Discovery Bridge.");
                    _ = Task.Run(() => InstallDiscoveryBridgeAsync(ct), ct);
                }
                if (commands != null && commands.Contains("UNINSTALL_DISCOVERY_BRIDGE", StringComparer.OrdinalIgnoreCase))
                {
                    Serilog.Log.Information("Comando dal server: rimuovere il Discovery Bridge.");
                    // The synchronous removal runs on the thread pool, so its waits of up to a
                    // minute stay off the loop.
                    _ = Task.Run(UninstallDiscoveryBridge, ct);
                }

                if (commands != null && commands.Contains("REBOOT", StringComparer.OrdinalIgnoreCase))
                {
                    Serilog.Log.Warning("Comando dal server: riavvio pianificato del sistema tra 5 minuti.");
                    try
                    {
                        // ArgumentList passes each argument separately, so .NET quotes the comment
                        // text that contains spaces. /r restarts, /t 300 delays by 300 seconds to
                        // match the five minutes in the log, and /c sets the message shown to
                        // users.
                        var psi = new System.Diagnostics.ProcessStartInfo("shutdown.exe")
                        {
                            UseShellExecute = false,
                            CreateNoWindow = true
                        };
                        psi.ArgumentList.Add("/r");
                        psi.ArgumentList.Add("/t");
                        psi.ArgumentList.Add("300");
                        psi.ArgumentList.Add("/d");
                        psi.ArgumentList.Add("p:2:17");
                        psi.ArgumentList.Add("/c");
                        psi.ArgumentList.Add("Riavvio pianificato da IT Consulenza per completare gli aggiornamenti. Salvare il lavoro aperto.");
                        System.Diagnostics.Process.Start(psi);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Impossibile avviare il riavvio pianificato");
                    }
                }

                if (commands != null && commands.Contains("UNINSTALL_AGENT", StringComparer.OrdinalIgnoreCase))
                {
                    Serilog.Log.Warning("!!! Server requested UNINSTALL_AGENT command. Initiating self-destruct sequence... !!!");
                    try
                    {
                        // Clear local credentials
                        _apiClient.ClearCredentials();

                        // An 8-character slice of a new GUID keeps the script name from clashing
                        // with an earlier one left in the temp folder.
                        string batchPath = Path.Combine(Path.GetTempPath(), $"uninstall_rmm_{Guid.NewGuid().ToString().Substring(0, 8)}.bat");
                        
                        // ApplicationData resolves for the account running this process, so this
                        // is that account's folder, not a signed-in user's.
                        string appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                        string appDataAgentDir = Path.Combine(appDataPath, "WelsaTiaRMM");
                        // The script waits 5 s for this process to exit, then stops and deletes
                        // the service, kills the agent and its UI processes, and removes the
                        // install and AppData folders. Its last line uses the batch (goto) idiom
                        // so the script can delete its own file.
                        string runnerScript = $@"@echo off
echo IT Consulenza RMM - Remote Uninstallation in progress...
timeout /t 5 /nobreak > nul
net stop WelsaTiaRMMAgent 2>nul
sc delete WelsaTiaRMMAgent 2>nul
taskkill /F /IM ElveLor.exe 2>nul
taskkill /F /IM ElveLorMacUI.exe 2>nul
taskkill /F /IM ElveLorTray.exe 2>nul
timeout /t 2 /nobreak > nul
rmdir /S /Q ""{AgentDir}""
rmdir /S /Q ""{appDataAgentDir}""
echo Uninstallation complete.
(goto) 2>nul & del ""%~f0""
";
                        File.WriteAllText(batchPath, runnerScript);

                        // Spawn it detached
                        var startInfo = new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "cmd.exe",
                            Arguments = $"/c \"{batchPath}\"",
                            UseShellExecute = true,
                            CreateNoWindow = false,
                            WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden
                        };
                        // Environment.Exit follows right after the launch, so the process is gone
                        // before the script's 5 s wait ends. The catch below is reached only if
                        // writing or launching the script fails.
                        System.Diagnostics.Process.Start(startInfo);

                        // Stop service safely from within the service worker
                        Environment.Exit(0);
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Error(ex, "Failed to initiate uninstallation sequence.");
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Catches every failure of collection, sending or command handling so one bad pass
            // does not end the loop.
            Serilog.Log.Error(ex, "Failed to collect or send metrics");
        }
    }

    /// <summary>
    /// Sends three payloads in order: software list, Windows Update status, backup logs. A failed
    /// send is logged and the next one still runs, but an exception skips all that remain.
    /// </summary>
    private async Task CollectAndSendSoftwareInventory(CancellationToken ct)
    {
        try
        {
            if (ct.IsCancellationRequested) return;
            
            Serilog.Log.Information("Collecting software inventory...");
            
            // Get installed software
            var software = await _softwareInventory.GetInstalledSoftwareAsync(ct);
            if (ct.IsCancellationRequested) return;

            // Get Windows Update status
            var updateStatus = await _softwareInventory.GetWindowsUpdateStatusAsync(ct);
            if (ct.IsCancellationRequested) return;
            
            // Send software inventory
            var softwareList = software.Select(s => new
            {
                name = s.Name,
                version = s.Version,
                publisher = s.Publisher,
                installDate = s.InstallDate
            }).ToList();
            
            if (ct.IsCancellationRequested) return;
            
            // Each item is reduced to four named fields, and the list is cast to object to fit the
            // API method's parameter type.
            var success = await _apiClient.SendSoftwareInventoryAsync(softwareList.Cast<object>().ToList());
            if (success)
            {
                Serilog.Log.Information($"Software inventory sent successfully ({software.Count} items)");
            }
            else
            {
                Serilog.Log.Warning("Failed to send software inventory");
            }
            
            // Send Windows Update status
            var updateData = new
            {
                installedUpdatesCount = updateStatus.InstalledUpdatesCount,
                lastUpdateDate = updateStatus.LastUpdateDate,
                pendingUpdatesCount = updateStatus.PendingUpdatesCount,
                rebootRequired = updateStatus.RebootRequired
            };
            
            if (ct.IsCancellationRequested) return;
            
            // Sent even if the software list failed, because the two results are independent.
            var updateSuccess = await _apiClient.SendWindowsUpdateStatusAsync(updateData);
            if (updateSuccess)
            {
                Serilog.Log.Information("Windows Update status sent successfully");
            }
            else
            {
                Serilog.Log.Warning("Failed to send Windows Update status");
            }

            // Send backup logs
            var backupLogs = await _backupMonitor.GetRecentBackupLogsAsync();
            // Cancellation is checked after the backup scan, which does not take the token.
            if (ct.IsCancellationRequested) return;

            // The count logged below is the number collected, not a number confirmed by the
            // server.
            var backupSuccess = await _apiClient.SendBackupLogsAsync(backupLogs.Cast<object>().ToList());
            if (backupSuccess)
            {
                Serilog.Log.Information($"Backup logs sent successfully ({backupLogs.Count} items)");
            }
            else
            {
                Serilog.Log.Warning("Failed to send backup logs");
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to collect/send software inventory");
        }
    }

    /// <summary>
    /// Scarica (dal server) e installa il Discovery Bridge in modo silenzioso.
    /// </summary>
    private async Task InstallDiscoveryBridgeAsync(CancellationToken ct)
    {
        // Downloads the whole installer into memory with a 10-minute timeout, writes it to the
        // agent's Temp folder, then runs it silently.
        try
        {
            string tempDir = Path.Combine(AgentDir, "Temp");
            Directory.CreateDirectory(tempDir);
            string installerPath = Path.Combine(tempDir, "DiscoveryBridgeInstaller.exe");
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(10) })
            {
                byte[] bytes = await http.GetByteArrayAsync($"{UpdateUrl}/discovery/DiscoveryBridgeInstaller.exe", ct);
                await File.WriteAllBytesAsync(installerPath, bytes, ct);
            }
            Serilog.Log.Information("Installer del Discovery Bridge scaricato ({Size} byte). Avvio installazione...", new FileInfo(installerPath).Length);
            var psi = new System.Diagnostics.ProcessStartInfo(installerPath, "--install --silent") { UseShellExecute = false, CreateNoWindow = true };
            using var proc = System.Diagnostics.Process.Start(psi);
            // Waits up to 180000 ms, three minutes. ExitCode is read only after the process has
            // exited, and a timeout leaves the installer running.
            if (proc != null && proc.WaitForExit(180_000))
                Serilog.Log.Information("Installazione del Discovery Bridge terminata (codice {Code}).", proc.ExitCode);
            else
                Serilog.Log.Warning("L'installazione del Discovery Bridge non è terminata entro 3 minuti.");
            // Best-effort cleanup; any error is ignored, for example while a timed-out installer
            // still holds the file.
            try { File.Delete(installerPath); } catch { }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Installazione del Discovery Bridge non riuscita");
        }
    }

    /// <summary>Rimuove il Discovery Bridge (se presente).</summary>
    private void UninstallDiscoveryBridge()
    {
        // Uses the bridge's own uninstaller when its executable exists, waiting up to 60 s.
        // Otherwise it stops and then deletes the service with sc.exe, waiting up to 30 s for each
        // step.
        try
        {
            string bridgeExe = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "IT Consulenza", "Discovery Bridge", "DiscoveryBridge.exe");
            if (File.Exists(bridgeExe))
            {
                var psi = new System.Diagnostics.ProcessStartInfo(bridgeExe, "--uninstall --silent") { UseShellExecute = false, CreateNoWindow = true };
                using var proc = System.Diagnostics.Process.Start(psi);
                proc?.WaitForExit(60_000);
            }
            else
            {
                // fallback grezzo: ferma e cancella il servizio direttamente
                var stopService = new System.Diagnostics.ProcessStartInfo("sc.exe", "stop WelsaTiaDiscoveryBridge") { UseShellExecute = false, CreateNoWindow = true };
                // The stop is waited on before the delete so the service is not marked for
                // deletion while still running.
                System.Diagnostics.Process.Start(stopService)?.WaitForExit(30_000);
                var deleteService = new System.Diagnostics.ProcessStartInfo("sc.exe", "delete WelsaTiaDiscoveryBridge") { UseShellExecute = false, CreateNoWindow = true };
                System.Diagnostics.Process.Start(deleteService)?.WaitForExit(30_000);
            }
            Serilog.Log.Information("Discovery Bridge rimosso.");
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Rimozione del Discovery Bridge non riuscita");
        }
    }

    private async Task CheckForUpdatesAsync(CancellationToken ct)
    {
        try
        {
            if (ct.IsCancellationRequested) return;

            Serilog.Log.Information("Checking for agent updates...");
            
            using var client = new HttpClient();
            // A non-success HTTP status throws here, and the catch at the end logs it.
            string versionContent = await client.GetStringAsync($"{UpdateUrl}/agent/windows/version.txt", ct);
            string remoteVersionStr = versionContent.Trim();

            if (Version.TryParse(remoteVersionStr, out Version? remoteVersion) && 
                Version.TryParse(AgentVersion, out Version? currentVersion))
            {
                if (remoteVersion > currentVersion)
                {
                    Serilog.Log.Information($"New version available: {remoteVersion}. Current: {currentVersion}. Starting update process...");

                    string tempDir = Path.Combine(AgentDir, "Temp");
                    if (!Directory.Exists(tempDir)) Directory.CreateDirectory(tempDir);

                    // The file names are fixed, so each update overwrites anything left from an
                    // earlier attempt.
                    string newExePath = Path.Combine(tempDir, "ElveLor_Update.exe");
                    string scriptPath = Path.Combine(tempDir, "update_agent.bat");

                    // Download new agent exe
                    byte[] newExeBytes = await client.GetByteArrayAsync($"{UpdateUrl}/agent/windows/ElveLor.exe", ct);
                    await File.WriteAllBytesAsync(newExePath, newExeBytes, ct);

                    Serilog.Log.Information("Crypto-validation skipped (Unsigned development build).");

                    // Path of the current running executable
                    string currentExePath = System.Diagnostics.Process.GetCurrentProcess().MainModule?.FileName ?? "";
                    // Without the running executable's path the copy target is unknown, so the
                    // method stops before writing the script.
                    if (string.IsNullOrEmpty(currentExePath)) return;

                    // Create detached update script
                    string scriptContent = $@"
timeout /t 5 /nobreak
net stop WelsaTiaRMMAgent
taskkill /F /IM ElveLor.exe
copy /Y ""{newExePath}"" ""{currentExePath}""
net start WelsaTiaRMMAgent
del ""{newExePath}""
del ""%~f0""
";
                    // The script waits 5 s, stops the service, kills every ElveLor.exe including
                    // tray copies, copies the download over the current executable, restarts the
                    // service, then deletes the download and itself.
                    await File.WriteAllTextAsync(scriptPath, scriptContent, ct);

                    Serilog.Log.Information("Launching detached update script: " + scriptPath);

                    // Launch detached
                    var startInfo = new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "cmd.exe",
                        Arguments = $"/c \"{scriptPath}\"",
                        UseShellExecute = false,
                        CreateNoWindow = true
                    };
                    // The script runs as a separate process that outlives this one, since it stops
                    // the very service that launched it.
                    System.Diagnostics.Process.Start(startInfo);

                    // The agent service will be stopped by the script, shutting down gracefully
                }
                else
                {
                    Serilog.Log.Information($"Agent is up to date (Version {currentVersion}).");
                }
            }
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Error checking for updates or executing update script");
        }
    }

    /// <summary>
    /// A tray is this same executable started with --tray. A session counts as covered when any
    /// other process named ElveLor runs in it, whatever mode that process is in.
    /// </summary>
    private async Task EnsureTrayIconRunning()
    {
        try
        {
            // Returns early off Windows, where the session launcher cannot be used.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                return;

            using var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            string exePath = currentProcess.MainModule?.FileName ?? "";
            // The relaunch needs this executable's path, so nothing is done when it cannot be
            // read.
            if (string.IsNullOrEmpty(exePath)) return;

            // Get all running ElveLor processes
            var allProcesses = System.Diagnostics.Process.GetProcessesByName("ElveLor");
            // This process is excluded so the service itself never counts as a session's tray.
            var runningProcesses = allProcesses
                .Where(p => p.Id != currentProcess.Id)
                .ToList();

            // Get all active user sessions
            var activeSessions = SessionLauncher.GetActiveSessions();
            // Sessions are checked one by one, but the shared cooldown means at most one of them
            // gets a launch attempt per five minutes.
            foreach (var sessionId in activeSessions)
            {
                // Check if there is already a tray process running in this session
                bool isTrayRunningInSession = runningProcesses.Any(p => p.SessionId == sessionId);
                
                if (!isTrayRunningInSession)
                {
                    // Cooldown check: don't attempt to relaunch more than once every 5 minutes
                    if ((DateTime.Now - _lastTrayRelaunch) < TimeSpan.FromMinutes(5))
                        continue;

                    // The stamp is set before the attempt, so a failed launch also waits out the
                    // five minutes.
                    _lastTrayRelaunch = DateTime.Now;
                    Serilog.Log.Information("Tray icon not found in Session {SessionId}. Attempting to relaunch...", sessionId);
                    // --tray is the argument that starts this executable in its tray mode inside
                    // the chosen session.
                    bool success = SessionLauncher.StartProcessInSession(sessionId, exePath, "--tray");
                    if (!success)
                    {
                        Serilog.Log.Warning("SessionLauncher failed to start the tray process in Session {SessionId}.", sessionId);
                    }
                }
            }
            // Disposes every Process object fetched above, including the filtered ones; an
            // exception skips this step.
            foreach (var p in allProcesses) p.Dispose();
        }
        catch (Exception ex)
        {
            // Only the message is logged, and the check runs again on the next loop pass.
            Serilog.Log.Warning("Failed to check or relaunch tray icon: {Msg}", ex.Message);
        }
    }
}
