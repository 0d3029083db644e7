using ElveLor.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Serilog;

namespace ElveLor;

public static class Program
{
    // The log folder, where AgentWorker also looks for the tray icon's force_update.trigger
    internal static readonly string LogsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ElveLor", "logs");

    public static void Main(string[] args)
    {
        if (args.Contains("--tray"))
        {
#if WINDOWS
            TrayIcon.Run();
#else
            Console.Error.WriteLine("The tray icon runs on Windows only.");
#endif
            return;
        }

        try
        {
            using var host = CreateHost(args);
            host.Run();
        }
        catch (Exception ex)
        {
            Log.Fatal(ex, "Agent terminated unexpectedly");
        }
        finally
        {
            Log.CloseAndFlush();
        }
    }

    /// <summary>The agent's host: settings, Serilog, the services and AgentWorker, run as the WelsaTiaRMMAgent service on Windows.</summary>
    public static IHost CreateHost(string[] args)
    {
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.Console()
            .WriteTo.File(Path.Combine(LogsDir, "agent-.log"), rollingInterval: RollingInterval.Day, retainedFileCountLimit: 14)
            .CreateLogger();

        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Services.AddWindowsService(options => options.ServiceName = "WelsaTiaRMMAgent");
        builder.Logging.ClearProviders();
        builder.Services.AddSerilog();
        builder.Services.AddSingleton<ApiClient>();
        builder.Services.AddSingleton<SystemMonitor>();
        builder.Services.AddSingleton<SoftwareInventory>();
        builder.Services.AddSingleton<BackupMonitor>();
        builder.Services.AddHostedService<AgentWorker>();
        return builder.Build();
    }
}
