/*
 * Scans the System and Application Windows event logs for error and warning entries and sends
 * everything found in one pass as a single batch through ApiClient.SendDeviceEventsAsync.
 * _nextRecordIndices remembers, per log, the record Index one past the last entry handled, so each
 * ScanLogsAsync call continues where the previous one stopped. The first scan of a log looks at up
 * to its last 100 entries. Later scans take at most 50 entries per log, leaving the rest for the
 * next call. The state lives in the instance, so a new LogMonitor starts again with a first scan.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Serilog;

namespace ElveLor.Services
{
    public class LogMonitor
    {
        private readonly ApiClient _apiClient;
        /// <summary>
        /// Keyed by log name; the value is a record Index, not a position in Entries, because
        /// positions shift when old entries are dropped.
        /// </summary>
        private readonly Dictionary<string, int> _nextRecordIndices = new();
        
        public LogMonitor(ApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// Each log has its own try block, so a failure reading one log does not stop the other
        /// from being scanned or the batch from being sent.
        /// </summary>
        public async Task ScanLogsAsync()
        {
            try
            {
                var logNames = new[] { "System", "Application" };
                var eventsToSend = new List<object>();
                
                foreach (var logName in logNames)
                {
                    try 
                    {
                        using var eventLog = new EventLog(logName);
                        int totalEntries = eventLog.Entries.Count;
                        
                        if (!_nextRecordIndices.ContainsKey(logName))
                        {
                            // First run: Get last 100 entries and start tracking
                            int startIdx = Math.Max(0, totalEntries - 100);
                            // Stores the newest entry's Index plus one, or 0 for an empty log, so
                            // the next scan starts right after this run.
                            _nextRecordIndices[logName] = totalEntries > 0 ? eventLog.Entries[totalEntries - 1].Index + 1 : 0;
                            
                            Serilog.Log.Information("Initial scan for {Log} log. Checking last {Count} entries starting from {Idx}", logName, totalEntries - startIdx, startIdx);
                            
                            for (int i = startIdx; i < totalEntries; i++)
                            {
                                var entry = eventLog.Entries[i];
                                if (entry.EntryType == EventLogEntryType.Error || entry.EntryType == EventLogEntryType.Warning)
                                {
                                    eventsToSend.Add(new
                                    {
                                        timestamp = entry.TimeGenerated,
                                        source = $"{logName}: {entry.Source}",
                                        level = entry.EntryType == EventLogEntryType.Error ? "ERROR" : "WARNING",
                                        code = entry.InstanceId.ToString(),
                                        message = entry.Message
                                    });
                                }
                            }
                            continue; // if initial run, we don't look for "new" ones: the stored record number is past the last entry
                        }
                        
                        // Position of the next record: a full log drops its oldest entries, a cleared one restarts its numbers
                        int nextIdx = totalEntries > 0 ? _nextRecordIndices[logName] - eventLog.Entries[0].Index : 0;
                        // A negative position (stored 1,000 but the oldest entry is now 1,005) or
                        // one beyond the end (log cleared and renumbered) restarts from position 0
                        // instead of skipping entries or indexing out of range.
                        if (nextIdx < 0 || nextIdx > totalEntries) nextIdx = 0;
                        if (totalEntries > nextIdx)
                        {
                            // Avoid processing too many at once if a massive event burst happens
                            int startIdx = nextIdx;
                            // With the next position at 100 and 400 entries, this scan handles
                            // positions 100 to 149 and leaves the rest for later calls.
                            int endIdx = Math.Min(totalEntries, nextIdx + 50);
                            
                            for (int i = startIdx; i < endIdx; i++)
                            {
                                var entry = eventLog.Entries[i];
                                if (entry.EntryType == EventLogEntryType.Error || entry.EntryType == EventLogEntryType.Warning)
                                {
                                    eventsToSend.Add(new
                                    {
                                        timestamp = entry.TimeGenerated,
                                        source = $"{logName}: {entry.Source}",
                                        level = entry.EntryType == EventLogEntryType.Error ? "ERROR" : "WARNING",
                                        code = entry.InstanceId.ToString(),
                                        message = entry.Message
                                    });
                                }
                            }
                            // Advances by the real Index of the last entry looked at, whether or
                            // not that entry was an error or warning.
                            _nextRecordIndices[logName] = eventLog.Entries[endIdx - 1].Index + 1;
                        }
                    }
                    catch (Exception ex)
                    {
                        Serilog.Log.Warning("Failed to scan Windows Log {Log}: {Msg}", logName, ex.Message);
                    }
                }
                
                if (eventsToSend.Count > 0)
                {
                    Serilog.Log.Information("Found {Count} new system events. Submitting...", eventsToSend.Count);
                    // The indices have already moved forward and the send result is not checked,
                    // so events from a rejected batch are not collected again on the next scan.
                    await _apiClient.SendDeviceEventsAsync(eventsToSend);
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Error in LogMonitor scan");
            }
        }
    }
}
