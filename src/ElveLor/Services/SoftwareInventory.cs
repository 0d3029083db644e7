/*
 * Builds an inventory of installed programs from the machine-wide Uninstall registry keys. It also
 * builds a Windows Update summary from WMI hotfix records, the Windows Update Agent COM history
 * and search, and the reboot-pending registry keys. Each public method catches its own failures,
 * logs them through Serilog and returns whatever partial or default result it has. Cancellation is
 * checked only before each registry path, between registry entries and before the WMI query, and
 * it ends the work early without throwing.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Serilog;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace ElveLor.Services
{
    public class SoftwareInventory
    {
        /// <summary>
        /// Runs synchronously on the calling thread and wraps the list in a completed task. The
        /// native Uninstall path is read first and WOW6432Node second, so when both hold the same
        /// DisplayName the entry from the first path survives. Grouping uses the default
        /// case-sensitive string equality, so names that differ only in case stay separate. A
        /// cancelled run still deduplicates and sorts what it gathered.
        /// </summary>
        public Task<List<SoftwareItem>> GetInstalledSoftwareAsync(CancellationToken ct = default)
        {
            var software = new List<SoftwareItem>();

            try
            {
                // Legge le chiavi di registro per il software installato (HKLM)
                software.AddRange(GetSoftwareFromRegistry(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", ct));

                // Su Windows x64 il software a 32 bit è registrato sotto WOW6432Node.
                if (Environment.Is64BitOperatingSystem && !ct.IsCancellationRequested)
                {
                    software.AddRange(GetSoftwareFromRegistry(@"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall", ct));
                }

                // Deduplica per nome; a parità di nome, tiene la prima voce trovata
                software = software
                    .Where(s => !string.IsNullOrWhiteSpace(s.Name))
                    .GroupBy(s => s.Name)
                    .Select(g => g.First())
                    .OrderBy(s => s.Name)
                    .ToList();
            }
            catch (Exception ex)
            {
                // On failure here the list is returned as collected so far, possibly with
                // duplicates and unsorted.
                Log.Error(ex, "Failed to get installed software");
            }

            return Task.FromResult(software);
        }

        /// <summary>
        /// Returns an empty list when the key does not exist. If an exception occurs midway, the
        /// items read before it are kept, because the catch returns the same list.
        /// </summary>
        private List<SoftwareItem> GetSoftwareFromRegistry(string registryPath, CancellationToken ct)
        {
            var software = new List<SoftwareItem>();

            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(registryPath);
                if (key == null) return software;

                foreach (string subKeyName in key.GetSubKeyNames())
                {
                    // Cancellation stops the scan and keeps the items gathered so far.
                    if (ct.IsCancellationRequested) break;

                    using var subKey = key.OpenSubKey(subKeyName);
                    if (subKey == null) continue;

                    string? displayName = subKey.GetValue("DisplayName")?.ToString();
                    // Skipping blank names guarantees that every returned item has a usable Name,
                    // which the dedup step relies on.
                    if (string.IsNullOrWhiteSpace(displayName)) continue;

                    // Esclude aggiornamenti e hotfix generici
                    if (displayName.StartsWith("Update for") ||
                        displayName.StartsWith("Hotfix for") ||
                        displayName.StartsWith("Security Update for"))
                    {
                        continue;
                    }

                    // Version, Publisher and InstallDate stay null when the value is absent;
                    // values of any registry type are turned into text with ToString.
                    var item = new SoftwareItem
                    {
                        Name = displayName,
                        Version = subKey.GetValue("DisplayVersion")?.ToString(),
                        Publisher = subKey.GetValue("Publisher")?.ToString(),
                        InstallDate = ParseInstallDate(subKey.GetValue("InstallDate")?.ToString())
                    };

                    software.Add(item);
                }
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to read registry path: " + registryPath);
            }

            return software;
        }

        /// <summary>
        /// Expects exactly eight characters laid out as year, month and day: the first four become
        /// the year, then two for the month and two for the day. Any other length gives null.
        /// Non-digit parts make int.Parse throw, and an impossible value such as month 13 makes the
        /// DateTime constructor throw; both are caught and become null.
        /// </summary>
        private DateTime? ParseInstallDate(string? dateString)
        {
            if (string.IsNullOrWhiteSpace(dateString) || dateString.Length != 8)
                return null;

            try
            {
                int year = int.Parse(dateString.Substring(0, 4));
                int month = int.Parse(dateString.Substring(4, 2));
                int day = int.Parse(dateString.Substring(6, 2));
                return new DateTime(year, month, day);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Fills the installed count, latest date, pending count and reboot flag in that order. An
        /// exception partway leaves the later fields at their defaults while the earlier ones keep
        /// what was set.
        /// </summary>
        public async Task<WindowsUpdateInfo> GetWindowsUpdateStatusAsync(CancellationToken ct = default)
        {
            var info = new WindowsUpdateInfo();

            try
            {
                if (ct.IsCancellationRequested) return info;

                // Query WMI for installed updates (QFE)
                var query = new ObjectQuery("SELECT * FROM Win32_QuickFixEngineering");
                using var searcher = new ManagementObjectSearcher(query);

                var updates = new List<InstalledUpdate>();
                DateTime? maxQfeDate = null;

                foreach (ManagementObject obj in searcher.Get())
                {
                    string? id = obj["HotFixID"]?.ToString();
                    string? desc = obj["Description"]?.ToString();
                    string? installedOn = obj["InstalledOn"]?.ToString();

                    // Records without a HotFixID are left out of both the list and the count. A
                    // record whose date cannot be read is still counted, with a null InstalledOn.
                    if (!string.IsNullOrEmpty(id))
                    {
                        DateTime? hotFixDate = null;
                        DateTime? parsedDate = ParseQfeDate(installedOn);
                        if (parsedDate.HasValue)
                        {
                            hotFixDate = parsedDate;
                            // Dates more than a day after now are ignored when tracking the
                            // maximum, so a single far-future timestamp does not become the latest
                            // date.
                            if ((!maxQfeDate.HasValue || parsedDate > maxQfeDate) && parsedDate <= DateTime.Now.AddDays(1))
                            {
                                maxQfeDate = parsedDate;
                            }
                        }

                        updates.Add(new InstalledUpdate
                        {
                            HotFixId = id,
                            Description = desc ?? "Update",
                            InstalledOn = hotFixDate
                        });
                    }
                }

                info.InstalledUpdatesCount = updates.Count;

                // Verifica lo storico di Windows Update per catturare installazioni non presenti in QFE
                var histLastInstall = GetLastInstallFromHistory();
                if (histLastInstall.HasValue)
                {
                    // A newer successful install from the history replaces the QFE maximum, and it
                    // also fills the value when QFE yielded no date at all.
                    if (!maxQfeDate.HasValue || histLastInstall > maxQfeDate) maxQfeDate = histLastInstall;
                }

                // Scarta date nel futuro (valori QFE corrotti)
                if (maxQfeDate.HasValue && maxQfeDate > DateTime.Now.AddDays(1))
                {
                    // This check acts on the combined maximum, so a history date beyond tomorrow
                    // clears the value instead of falling back to an earlier QFE date.
                    maxQfeDate = null;
                }

                info.LastUpdateDate = maxQfeDate;
                try
                {
                    info.PendingUpdatesCount = await GetPendingUpdatesCountAsync();
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Could not retrieve pending updates count");
                    // A failed search reports zero pending updates, the same value as a machine
                    // with none pending.
                    info.PendingUpdatesCount = 0;
                }
                info.RebootRequired = CheckRebootRequired();
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to get Windows Update status");
            }

            return info;
        }

        /// <summary>
        /// Tries the exact formats in invariant culture first, so one- or two-digit month and day
        /// both match, with or without a 24-hour or AM/PM time. An eight-digit string matches
        /// yyyyMMdd before the hex branch is reached. Failing those, a string of at least 12
        /// characters that parses as hexadecimal is read as a Windows FILETIME and converted to
        /// local time. A value outside the FILETIME range throws and yields null.
        /// </summary>
        internal static DateTime? ParseQfeDate(string? s)
        {
            if (string.IsNullOrWhiteSpace(s)) return null;
            s = s.Trim();
            var formats = new[] {
                "M/d/yyyy", "MM/dd/yyyy",
                "M/d/yyyy H:mm:ss", "M/d/yyyy h:mm:ss tt",
                "yyyyMMdd", "yyyy-MM-dd"
            };
            if (DateTime.TryParseExact(s, formats, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var dt))
                return dt;
            if (s.Length >= 12 && long.TryParse(s, System.Globalization.NumberStyles.HexNumber, null, out long ft))
                try { return DateTime.FromFileTime(ft); }
                catch { return null; }
            return null;
        }

        // Legge lo storico COM Microsoft.Update.Session.
        // Tutte le chiamate COM via dynamic: compatibile con x86/x64/ARM64 senza DllImport arch-specifici.
        [SupportedOSPlatform("windows")]
        private static DateTime? GetLastInstallFromHistory()
        {
            try
            {
                var progType = Type.GetTypeFromProgID("Microsoft.Update.Session");
                if (progType == null) return null;

                dynamic session  = Activator.CreateInstance(progType)!;
                dynamic searcher = session.CreateUpdateSearcher();
                int total        = (int)searcher.GetTotalHistoryCount();
                if (total <= 0)  return null;

                dynamic history  = searcher.QueryHistory(0, Math.Min(total, 200));
                DateTime? latest = null;
                int count        = (int)history.Count;

                for (int i = 0; i < count; i++)
                {
                    dynamic entry = history[i];
                    int op   = (int)entry.Operation; // 1=Installation, 2=Uninstallation
                    int code = (int)entry.ResultCode;
                    if (op != 1 || (code != 2 && code != 3)) continue; // Installation + Succeeded/SucceededWithErrors

                    string title = (string)(entry.Title ?? "");
                    // The match is case-insensitive and can occur anywhere in the title, so any
                    // title containing one of the listed words or identifiers is left out of the
                    // latest date.
                    if (System.Text.RegularExpressions.Regex.IsMatch(
                            title,
                            @"KB2267602|KB2461484|KB915597|Security Intelligence|Intelligence di sicurezza|definition|definizion|antimalware|Defender Antivirus",
                            System.Text.RegularExpressions.RegexOptions.IgnoreCase)) continue;

                    DateTime utcDate = (DateTime)entry.Date;
                    // The entry date is treated as UTC and shifted to local time, so it compares
                    // directly with DateTime.Now and with the QFE dates, which are parsed without
                    // a time zone.
                    DateTime dt      = utcDate.ToLocalTime();
                    if (!latest.HasValue || dt > latest.Value) latest = dt;
                }
                return latest;
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Storico di Windows Update non disponibile");
                return null;
            }
        }

        // Conta gli aggiornamenti software non installati tramite lo stesso oggetto COM Microsoft.Update.Session.
        // La ricerca può durare minuti: gira fuori dal thread chiamante.
        [SupportedOSPlatform("windows")]
        private Task<int> GetPendingUpdatesCountAsync()
        {
            // The search runs on a thread-pool task. A missing agent or any COM error faults the
            // task, and the caller catches that fault.
            return Task.Run(() =>
            {
                var progType = Type.GetTypeFromProgID("Microsoft.Update.Session")
                    ?? throw new PlatformNotSupportedException("Windows Update Agent API not available");

                dynamic session  = Activator.CreateInstance(progType)!;
                dynamic searcher = session.CreateUpdateSearcher();
                dynamic result   = searcher.Search("IsInstalled=0 and Type='Software'");
                return (int)result.Updates.Count;
            });
        }

        /// <summary>
        /// Only the existence of either key matters; their values are not read. A failure to open a
        /// key is logged and reported as no reboot needed.
        /// </summary>
        private bool CheckRebootRequired()
        {
            try
            {
                // Check registry for reboot required keys
                string[] keys = new[]
                {
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired",
                    @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending"
                };

                foreach (var keyPath in keys)
                {
                    using var key = Registry.LocalMachine.OpenSubKey(keyPath);
                    if (key != null) return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                Log.Warning(ex, "Failed to check reboot status");
                return false;
            }
        }
    }

    /// <summary>
    /// Represents one Uninstall entry. Name is never blank when produced by the registry scan,
    /// while the other fields are null when the registry lacks them.
    /// </summary>
    public class SoftwareItem
    {
        public string Name { get; set; } = string.Empty;
        public string? Version { get; set; }
        public string? Publisher { get; set; }
        public DateTime? InstallDate { get; set; }
    }

    /// <summary>
    /// Its defaults of zero counts, a null date and false are also what a failed step leaves in
    /// place.
    /// </summary>
    public class WindowsUpdateInfo
    {
        public int InstalledUpdatesCount { get; set; }
        public DateTime? LastUpdateDate { get; set; }
        public int PendingUpdatesCount { get; set; }
        public bool RebootRequired { get; set; }
    }

    /// <summary>
    /// Represents one QFE record. Description falls back to "Update" when WMI gives none, and
    /// InstalledOn is null when ParseQfeDate cannot read the date.
    /// </summary>
    public class InstalledUpdate
    {
        public string HotFixId { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public DateTime? InstalledOn { get; set; }
    }
}
