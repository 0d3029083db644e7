/*
 * Tests BackupMonitor against log files it finds relative to the working folder: the constructor
 * makes a temporary working folder holding both log folders, and Dispose puts the previous working
 * folder back. Log writes a file with a back-dated write time, which the monitor reports as the
 * entry's timestamp and uses to leave out old files. One test runs the whole agent against the
 * StandIn server and checks what it posts; the other calls the monitor directly and checks which
 * file contents count as a success.
 */
using ElveLor.Services;
using Xunit;

namespace ElveLor.Tests;

/// <summary>BackupMonitor reads C:\Windows\Logs\WindowsBackup and C:\ProgramData\Veeam\Backup; here they are folder names in the working folder.</summary>
public class BackupTests : IDisposable
{
    private readonly string _previousDir = Directory.GetCurrentDirectory();
    private readonly string _windowsDir, _veeamDir;

    public BackupTests()
    {
        string work = Directory.CreateTempSubdirectory("backups").FullName;
        // Must come before the monitor runs, so that its relative folder names resolve inside this
        // temporary folder.
        Directory.SetCurrentDirectory(work);
        _windowsDir = Directory.CreateDirectory(Path.Combine(work, @"C:\Windows\Logs\WindowsBackup")).FullName;
        // Veeam logs go one level down, in "job", so the test relies on the monitor reaching files
        // inside subfolders.
        _veeamDir = Directory.CreateDirectory(Path.Combine(work, @"C:\ProgramData\Veeam\Backup", "job")).FullName;
    }

    public void Dispose() => Directory.SetCurrentDirectory(_previousDir);

    /// <summary>
    /// Returns the bare file name because the second test keys its results by Path.GetFileName of
    /// each LogPath.
    /// </summary>
    private static string Log(string dir, string name, string content, int daysOld = 0)
    {
        string path = Path.Combine(dir, name);
        File.WriteAllText(path, content);
        File.SetLastWriteTime(path, DateTime.Now.AddDays(-daysOld));
        return name;
    }

    [Fact]
    public async Task Worker_PostsTheBackupLogs()
    {
        Log(_windowsDir, "ok.log", "Backup finished", daysOld: 1);
        Log(_windowsDir, "bad.log", "Backup FAILED: disk full");
        await using var standIn = await StandIn.StartAsync();
        var worker = standIn.Worker();
        await worker.StartAsync(CancellationToken.None);
        // Polls the server's store until the first batch of backup logs arrives, then stops the
        // worker so it posts no more.
        await StandIn.WaitFor(() => standIn.Sent("backup-logs").Count > 0);
        await worker.StopAsync(CancellationToken.None);

        var logs = standIn.Sent("backup-logs")[0]!.AsArray();
        Assert.Equal(2, logs.Count);
        Assert.All(logs, l => Assert.Equal("Windows Backup", (string?)l!["source"]));
        // Newest first
        Assert.False((bool)logs[0]!["success"]!);
        Assert.True((bool)logs[1]!["success"]!);
        // The timestamp follows the write time set by Log, within one minute of slack.
        Assert.Equal(DateTime.Now.AddDays(-1), (DateTime)logs[1]!["timestamp"]!, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task Rules_MarkSuccessPerSource_AndLeaveOldFilesOut()
    {
        var clean = Log(_windowsDir, "clean.log", "Backup finished");
        var error = Log(_windowsDir, "error.log", "An error occurred");
        var failed = Log(_windowsDir, "failed.log", "Job failed");
        // Eight days old, so it is the one file left out, giving six of seven.
        Log(_windowsDir, "old.log", "Backup finished", daysOld: 8);
        var success = Log(_veeamDir, "success.log", "Job result: Success");
        var completed = Log(_veeamDir, "completed.log", "Processing completed");
        var unknown = Log(_veeamDir, "running.log", "Processing VM");

        // ToDictionary throws on a repeated name, so every file name is distinct across both
        // folders.
        var logs = (await new BackupMonitor().GetRecentBackupLogsAsync()).ToDictionary(l => Path.GetFileName(l.LogPath));

        Assert.Equal(6, logs.Count);
        Assert.True(logs[clean].Success);
        Assert.False(logs[error].Success);
        Assert.False(logs[failed].Success);
        Assert.Equal("Veeam Backup", logs[success].Source);
        Assert.True(logs[success].Success);
        Assert.True(logs[completed].Success);
        // "Processing VM" names no outcome, so it counts as not a success.
        Assert.False(logs[unknown].Success);
    }
}
