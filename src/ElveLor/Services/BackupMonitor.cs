/*
 * Gathers recent backup log files from two fixed folders and reports each one as a BackupLog, with
 * success guessed from keywords in the file text. GetRecentBackupLogsAsync computes a cutoff from
 * the local clock, awaits the two folder checks one after the other, and returns the combined list
 * newest first. Each check catches its own errors: an unreadable file is logged and skipped, and a
 * failing folder scan yields whatever was collected before the error. A missing folder simply
 * contributes nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace ElveLor.Services
{
    public class BackupMonitor
    {
        /// <summary>
        /// With the default of 7, only files last written within the past seven days of local time
        /// are read.
        /// </summary>
        public async Task<List<BackupLog>> GetRecentBackupLogsAsync(int daysBack = 7)
        {
            var logs = new List<BackupLog>();
            var cutoffDate = DateTime.Now.AddDays(-daysBack);

            try
            {
                // Windows Backup logs
                logs.AddRange(await CheckWindowsBackupAsync(cutoffDate));
                
                // Veeam Backup logs  
                logs.AddRange(await CheckVeeamBackupAsync(cutoffDate));
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get backup logs");
            }

            // Sorted by file modification time; the sort is stable, so for equal timestamps the
            // Windows Backup entries stay ahead of the others.
            return logs.OrderByDescending(l => l.Timestamp).ToList();
        }

        /// <summary>
        /// Reads only the top level of the folder, without subfolders. A file counts as successful
        /// unless "error" or "failed" appears anywhere in it, ignoring case, so an empty log counts
        /// as a success.
        /// </summary>
        private async Task<List<BackupLog>> CheckWindowsBackupAsync(DateTime cutoffDate)
        {
            var logs = new List<BackupLog>();
            
            try
            {
                // Windows Backup logs are typically in Event Viewer: Microsoft-Windows-Backup
                // Or in C:\Windows\Logs\WindowsBackup
                
                var backupLogPath = @"C:\Windows\Logs\WindowsBackup";
                if (Directory.Exists(backupLogPath))
                {
                    var logFiles = Directory.GetFiles(backupLogPath, "*.log")
                        .Where(f => File.GetLastWriteTime(f) >= cutoffDate);
                    
                    foreach (var logFile in logFiles)
                    {
                        try
                        {
                            var content = await File.ReadAllTextAsync(logFile);
                            // Matching is substring-based, so the words also match inside longer
                            // words.
                            var success = !content.Contains("error", StringComparison.OrdinalIgnoreCase) &&
                                         !content.Contains("failed", StringComparison.OrdinalIgnoreCase);
                            
                            logs.Add(new BackupLog
                            {
                                Source = "Windows Backup",
                                Timestamp = File.GetLastWriteTime(logFile),
                                Success = success,
                                LogPath = logFile
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, $"Failed to read backup log: {logFile}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to check Windows Backup logs");
            }

            return logs;
        }

        /// <summary>
        /// Searches the whole folder tree, and the test is the reverse of the Windows one: a file
        /// succeeds if it contains "success" or "completed", ignoring case. An empty file therefore
        /// counts as a failure, and a file containing both "failed" and "completed" counts as a
        /// success.
        /// </summary>
        private async Task<List<BackupLog>> CheckVeeamBackupAsync(DateTime cutoffDate)
        {
            var logs = new List<BackupLog>();
            
            try
            {
                // Veeam logs typically in C:\ProgramData\Veeam\Backup
                var veeamLogPath = @"C:\ProgramData\Veeam\Backup";
                if (Directory.Exists(veeamLogPath))
                {
                    var logFiles = Directory.GetFiles(veeamLogPath, "*.log", SearchOption.AllDirectories)
                        .Where(f => File.GetLastWriteTime(f) >= cutoffDate);
                    
                    foreach (var logFile in logFiles)
                    {
                        try
                        {
                            var content = await File.ReadAllTextAsync(logFile);
                            // Veeam logs have specific success/failure indicators
                            var success = content.Contains("success", StringComparison.OrdinalIgnoreCase) ||
                                         content.Contains("completed", StringComparison.OrdinalIgnoreCase);
                            
                            logs.Add(new BackupLog
                            {
                                Source = "Veeam Backup",
                                Timestamp = File.GetLastWriteTime(logFile),
                                Success = success,
                                LogPath = logFile
                            });
                        }
                        catch (Exception ex)
                        {
                            Log.Warning(ex, $"Failed to read Veeam log: {logFile}");
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to check Veeam Backup logs");
            }

            return logs;
        }

        private readonly string[] _commonBackupLogPaths = new[]
        {
            @"C:\ProgramData\Veeam\Backup",
            @"C:\Windows\Logs\WindowsBackup",
            @"C:\ProgramData\Acronis\BackupAndRecovery",
            @"C:\ProgramData\Microsoft\Windows\Start Menu\Programs\Backup"
        };
    }

    /// <summary>
    /// Timestamp holds the file's last write time in local time rather than a time read from the
    /// log contents.
    /// </summary>
    public class BackupLog
    {
        public string Source { get; set; } = string.Empty;
        public DateTime Timestamp { get; set; }
        public bool Success { get; set; }
        public string LogPath { get; set; } = string.Empty;
        public string? ErrorMessage { get; set; }
    }
}
