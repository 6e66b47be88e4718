using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using PCHealthLab.Core;
using PCHealthLab.Fixes;

namespace PCHealthLab.Diagnostics
{
    /// <summary>
    /// Sweeps every registered way something can run at sign-in/boot - registry Run/RunOnce keys,
    /// Startup folders, logon-triggered scheduled tasks, and BitLocker volume state - and maps each
    /// entry back to its executable path so callers can flag orphans (an entry pointing at a file that
    /// no longer exists, typically left behind by an uninstalled program).
    /// </summary>
    internal static class AutoStartScanner
    {
        internal enum EntryKind { Registry, StartupFolder, ScheduledTask }

        internal sealed class Entry
        {
            public EntryKind Kind;
            public string Source = "";            // e.g. "HKLM Run", "Startup folder", "Scheduled task"
            public string Name = "";              // value name, shortcut name, or task name
            public string RawCommand = "";
            public string? ResolvedPath;          // parsed executable/target path, null if not parseable
            public bool Enabled = true;
            // For registry entries, what a disable fix would delete; null otherwise.
            public RegistryKey? RegistryHive;
            public string? RegistrySubKey;
            // For startup-folder entries, what a disable fix would move; null otherwise.
            public string? FilePath;
            public string? TaskFullPath;
        }

        private static readonly (RegistryKey hive, string subKey, string label)[] RunKeys =
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKLM Run"),
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "HKLM RunOnce"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Run", "HKLM Run (32-bit view)"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKCU Run"),
            (Registry.CurrentUser, @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce", "HKCU RunOnce"),
        };

        public static List<Entry> ReadRegistryAutoStart()
        {
            var entries = new List<Entry>();
            foreach (var (hive, subKey, label) in RunKeys)
            {
                RegistryKey? key = null;
                // A key that is missing or can't be read is skipped, so one unreadable hive
                // doesn't stop the others from being scanned.
                try { key = hive.OpenSubKey(subKey); } catch { }
                if (key == null)
                    continue;

                using (key)
                {
                    foreach (string name in key.GetValueNames())
                    {
                        // Values that aren't strings, and blank strings, are skipped. ExpandString
                        // values come back here already expanded, as string.
                        if (key.GetValue(name) is not string raw || string.IsNullOrWhiteSpace(raw))
                            continue;

                        string? resolved = ExtractExecutable(raw);
                        entries.Add(new Entry
                        {
                            Kind = EntryKind.Registry,
                            Source = label,
                            Name = name,
                            RawCommand = raw,
                            ResolvedPath = resolved,
                            RegistryHive = hive,
                            RegistrySubKey = subKey,
                        });
                    }
                }
            }
            return entries;
        }

        /// <summary>
        /// Pulls the executable path out of a raw Run-key / task command line: either a quoted
        /// path ("C:\Program Files\X\x.exe" /arg) or an unquoted one cut, as Windows reads it, at
        /// the first space where the path of an existing file ends. Returns null only when the
        /// command line is empty.
        /// </summary>
        public static string? ExtractExecutable(string commandLine)
        {
            string trimmed = commandLine.Trim();
            if (trimmed.Length == 0)
                return null;

            if (trimmed[0] == '"')
            {
                int close = trimmed.IndexOf('"', 1);
                // An opening quote with no closing quote falls through to the space split. For
                // "\"C:\\a b" the result is "\"C:\\a", quote included.
                if (close > 0)
                    return trimmed.Substring(1, close - 1);
            }

            int space = trimmed.IndexOf(' ');
            // An unquoted path that contains spaces is tried at each space in turn, and the first
            // part that names an existing file wins: "C:\Program Files\x.exe /a" gives
            // "C:\Program Files\x.exe". When none does and the whole line is no file either, it is
            // cut at the first space, which IsOrphaned will then flag.
            for (int end = space; end > 0; end = trimmed.IndexOf(' ', end + 1))
                if (File.Exists(trimmed.Substring(0, end)))
                    return trimmed.Substring(0, end);
            return space > 0 && !File.Exists(trimmed) ? trimmed.Substring(0, space) : trimmed;
        }

        /// <summary>Files directly under a Startup folder (per-user and all-users). ".lnk" entries
        /// are resolved to the target path so orphan detection works (a shortcut
        /// whose target is gone is the common "uninstalled program" leftover).</summary>
        public static List<Entry> ReadStartupFolders()
        {
            var entries = new List<Entry>();
            (string? folder, string label)[] folders =
            {
                (Environment.GetFolderPath(Environment.SpecialFolder.Startup), "Startup folder (user)"),
                (Environment.GetFolderPath(Environment.SpecialFolder.CommonStartup), "Startup folder (all users)"),
            };

            foreach (var (folder, label) in folders)
            {
                // GetFolderPath returns an empty string when the folder isn't defined, so such
                // folders are skipped instead of being enumerated.
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                    continue;

                IEnumerable<string> files;
                try { files = Directory.EnumerateFiles(folder); } catch { continue; }

                foreach (string file in files)
                {
                    string ext = Path.GetExtension(file);
                    // Only launchable types are listed. This leaves out files such as desktop.ini
                    // that usually sit in Startup folders.
                    if (!StartupFileExtensions.Contains(ext))
                        continue;

                    // Non-shortcut files point at themselves, so they can never be orphaned. A
                    // shortcut that can't be resolved may give null, which IsOrphaned treats as
                    // not orphaned.
                    string? resolved = string.Equals(ext, ".lnk", StringComparison.OrdinalIgnoreCase)
                        ? ShellLinkResolver.ResolveTarget(file)
                        : file;

                    entries.Add(new Entry
                    {
                        Kind = EntryKind.StartupFolder,
                        Source = label,
                        Name = Path.GetFileName(file),
                        RawCommand = file,
                        ResolvedPath = resolved,
                        FilePath = file,
                    });
                }
            }
            return entries;
        }

        private static readonly HashSet<string> StartupFileExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".lnk", ".exe", ".bat", ".cmd", ".vbs",
        };

        /// <summary>
        /// Scheduled tasks with a logon trigger, plus BitLocker volume state. One PowerShell
        /// round trip does both (Get-ScheduledTask + Get-BitLockerVolume) since each call is a
        /// cold-start of powershell.exe otherwise. Intended to run off the UI thread.
        /// </summary>
        public static async Task<(List<Entry> tasks, List<BitLockerVolume> bitlocker)> ReadTasksAndBitLockerAsync(CancellationToken cancellationToken)
        {
            var tasks = new List<Entry>();
            var bitlocker = new List<BitLockerVolume>();

            string scriptPath = Path.Combine(Path.GetTempPath(), "pchealthlab_secscan_" + Guid.NewGuid().ToString("N") + ".ps1");
            var log = new List<string>();
            try
            {
                // This uses the default UTF-8 without a BOM. The script is plain ASCII, so the
                // encoding doesn't change what PowerShell reads.
                File.WriteAllText(scriptPath, Script);

                string args = $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -File \"{scriptPath}\"";
                // Progress goes to a no-op sink. Only the captured log lines matter, and they are
                // parsed below.
                await ProcessRunner.RunAsync(PowerShellPath, args, new Progress<Core.FixProgressEvent>(_ => { }), log, _ => null, cancellationToken).ConfigureAwait(false);

                // The script emits TASK|<path>|<action>|<state> and BITLOCKER|<mount>|<status>|<type> lines.
                foreach (string line in log)
                {
                    // Exactly four fields are needed. A '|' inside a task path or action adds
                    // fields, and that line is then dropped without notice.
                    string[] parts = line.Split('|');
                    if (parts.Length == 4 && parts[0] == "TASK")
                    {
                        string taskPath = parts[1];
                        string action = parts[2];
                        // The script has already removed Disabled tasks, so a Running or Queued
                        // task counts as enabled like a Ready one.
                        bool enabled = parts[3] != "Disabled";
                        tasks.Add(new Entry
                        {
                            Kind = EntryKind.ScheduledTask,
                            Source = "Scheduled task",
                            Name = taskPath,
                            RawCommand = action,
                            ResolvedPath = string.IsNullOrWhiteSpace(action) ? null : ExtractExecutable(Environment.ExpandEnvironmentVariables(action)),
                            Enabled = enabled,
                            TaskFullPath = taskPath,
                        });
                    }
                    else if (parts.Length == 4 && parts[0] == "BITLOCKER")
                    {
                        // mount, ProtectionStatus (On/Off/Suspended), volumetype
                        bitlocker.Add(new BitLockerVolume(parts[1], parts[2], parts[3]));
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation goes up to the caller. Every other failure leaves both lists empty
                // or partly filled.
                throw;
            }
            catch
            {
                // PowerShell unavailable or failed entirely - tasks/bitlocker stay empty rather
                // than crashing the whole security scan over an optional feature.
            }
            finally
            {
                try { File.Delete(scriptPath); } catch { }
            }

            return (tasks, bitlocker);
        }

        /// <summary>
        /// Scheduled-task and BitLocker state come from one PowerShell run; the rest (registry
        /// autorun, startup folders) are plain .NET reads and don't need the helper script.
        /// </summary>
        private const string Script = @"
$ErrorActionPreference = 'Continue'
try {
    Get-ScheduledTask | Where-Object { $_.State -ne 'Disabled' } | ForEach-Object {
        $task = $_
        $hasLogonTrigger = $false
        foreach ($t in $task.Triggers) { if ($t.CimClass.CimClassName -eq 'MSFT_TaskLogonTrigger') { $hasLogonTrigger = $true } }
        if ($hasLogonTrigger) {
            $action = ($task.Actions | Select-Object -First 1).Execute
            $full = if ($task.TaskPath.EndsWith('\')) { $task.TaskPath + $task.TaskName } else { $task.TaskPath + '\' + $task.TaskName }
            Write-Output ('TASK|' + $full + '|' + $action + '|' + $task.State)
        }
    }
} catch { }
try {
    Get-BitLockerVolume | ForEach-Object {
        Write-Output ('BITLOCKER|' + $_.MountPoint + '|' + $_.ProtectionStatus + '|' + $_.VolumeType)
    }
} catch { }
";

        private static readonly string PowerShellPath = Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "powershell.exe");

        internal readonly struct BitLockerVolume
        {
            public readonly string MountPoint;
            public readonly string ProtectionStatus;
            public readonly string VolumeType;

            public BitLockerVolume(string mountPoint, string protectionStatus, string volumeType)
            {
                MountPoint = mountPoint;
                ProtectionStatus = protectionStatus;
                VolumeType = volumeType;
            }
        }

        /// <summary>A resolved target is orphaned when the file/folder it points at is gone.</summary>
        public static bool IsOrphaned(Entry e) =>
            e.ResolvedPath != null && !File.Exists(e.ResolvedPath) && !Directory.Exists(e.ResolvedPath);
    }
}
