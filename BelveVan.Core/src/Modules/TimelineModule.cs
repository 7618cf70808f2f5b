/*
 * Gathers dated system events (install, boot, shutdown, Recycle Bin, Temp, Recent items and the
 * last game launch) into the scan context's timeline. It then reports them as one list, newest
 * first. Counts and write times from the same folder reads feed three low-severity cleanup checks.
 * Two informational lists follow: recently opened program-like shortcuts and recently created
 * executables in Temp. Every helper that touches the file system returns zero or null rather than
 * throwing, so a missing folder only drops its signal.
 */
using System.IO;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

// Builds the system timeline and the supporting "cleanup before inspection" signals.
public sealed class TimelineModule : IScanModule
{
    public string Name => "Timeline";
    public string Description => "Building the system timeline (install, boot, Recycle Bin, Temp, recent programs)";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // One captured instant is used for every age below, so the listed ages and the threshold
        // checks agree with each other.
        var now = DateTimeOffset.UtcNow;
        var sys = context.System;

        context.AddTimeline("Windows installed", sys.OsInstallDate);
        context.AddTimeline("Last boot", sys.LastBootTime);
        context.AddTimeline("Last shutdown", LastShutdown());

        var (recycleCount, recycleWrite) = RecycleBinState();
        context.AddTimeline("Recycle Bin last changed", recycleWrite);

        var (tempCount, tempWrite) = TempState(context);
        context.AddTimeline("Temp folder last changed", tempWrite);

        var (recentCount, recentOldest) = RecentState();
        context.AddTimeline("Oldest Recent item", recentOldest);

        // The launch hint is added only when no game sessions were recorded, as a fallback
        // timeline entry.
        if (context.Game.Sessions.Count == 0) SessionHint(context);

        run.Examined(6);

        var timeline = context.TimelineEvents
            .OrderByDescending(kv => kv.Value)
            .Select(kv => new { Label = kv.Key, When = (DateTimeOffset?)kv.Value })
            .ToList();
        var values = new Dictionary<string, string>();
        // A missing timestamp yields an empty value rather than dropping the label, so staff still
        // see which event was looked for.
        foreach (var ev in timeline) values[ev.Label] = ev.When.HasValue ? $"{ev.When:u}  ({Ago(now - ev.When.Value)})" : "";
        values["Recycle Bin items"] = recycleCount.ToString();
        values["Temp files (top level)"] = tempCount.ToString();
        values["Recent items"] = recentCount.ToString();

        run.Report(FindingCategory.HistoricalActivity, Severity.Info, EvidenceKind.Presence, 5,
            "System timeline",
            "Key moments on this PC, newest first. Staff compare these with the reported incident: " +
            "a fresh Windows install, a reboot, or cleared folders just before the check deserve a closer look.",
            null, null, values, subject: "timeline");

        // Cleanup just before the scan: evidence of deletion is itself a signal.
        var lastBoot = sys.LastBootTime;
        // This requires a known boot time. Without one, the Temp check below cannot fire.
        var bootedOverSixHoursAgo = lastBoot.HasValue && now - lastBoot.Value > TimeSpan.FromHours(6);
        // Installs younger than seven days are excluded because a fresh system naturally has a
        // sparse Temp folder and Recent list.
        var installed = sys.OsInstallDate.HasValue && now - sys.OsInstallDate.Value > TimeSpan.FromDays(7);

        // This fires only when every fixed drive's bin is empty and the newest bin write is under
        // 24 hours old. For example, a bin emptied 3 hours ago reports "3 h ago".
        if (recycleCount == 0 && recycleWrite is { } recycleTime && now - recycleTime < TimeSpan.FromHours(24))
        {
            run.Report(FindingCategory.AntiForensics, Severity.Low, EvidenceKind.Tampering, 25,
                "Recycle Bin was emptied shortly before the scan",
                $"The Recycle Bin is empty and was last changed {Ago(now - recycleTime)} ago ({recycleTime:u}). " +
                "Emptying it is normal housekeeping, but also removes evidence of deleted tools.",
                timestamp: recycleTime, subject: "cleanup:recyclebin");
        }

        // Temp counts only top-level files. With 4 files and a write 2 hours ago on a 30-day-old
        // install booted yesterday, every condition holds.
        if (installed && bootedOverSixHoursAgo && tempCount < 10 && tempWrite is { } tempTime && now - tempTime < TimeSpan.FromHours(24))
        {
            run.Report(FindingCategory.AntiForensics, Severity.Low, EvidenceKind.Tampering, 25,
                "Temp folder was cleared shortly before the scan",
                $"The user Temp folder holds only {tempCount} files and changed {Ago(now - tempTime)} ago. " +
                "Temp normally accumulates files; cleaner tools empty it.",
                Path.GetTempPath(), timestamp: tempTime, subject: "cleanup:temp");
        }

        // This check has no time condition: any install older than a week with fewer than five
        // Recent shortcuts is reported.
        if (installed && recentCount < 5)
        {
            run.Report(FindingCategory.AntiForensics, Severity.Low, EvidenceKind.Tampering, 25,
                "Recent items history is nearly empty",
                $"Only {recentCount} entries exist in Explorer's Recent items although Windows was installed " +
                "over a week ago. The list is filled by normal use; clearing it hides recently opened files.",
                Environment.GetFolderPath(Environment.SpecialFolder.Recent), subject: "cleanup:recent");
        }

        // Programs recently opened through Explorer, taken from the shortcut files inside Recent.
        var recentPrograms = RecentPrograms(context);
        // The list is sorted newest first, so element 0 supplies the path and time shown for the
        // whole finding.
        if (recentPrograms.Count > 0)
        {
            run.Report(FindingCategory.HistoricalActivity, Severity.Info, EvidenceKind.Presence, 5,
                $"Recently opened programs & archives ({recentPrograms.Count})",
                "Programs, archives and scripts the user opened through Explorer during the look-back window, " +
                "newest first. Documents and photos are not listed.",
                recentPrograms[0].Path, recentPrograms[0].When,
                NumberedList(recentPrograms.Take(40)), subject: "recent-programs");
        }

        // Fresh executables in Temp.
        var freshTemp = NewTempExecutables(ct);
        // Element 0 is the newest creation time, for the same reason as the Recent list above.
        if (freshTemp.Count > 0)
        {
            run.Report(FindingCategory.HistoricalActivity, Severity.Info, EvidenceKind.Presence, 5,
                $"New executables in Temp (last 7 days): {freshTemp.Count}",
                "Loaders often unpack into Temp. Installers and updaters do too, so this list is context for staff rather than evidence.",
                freshTemp[0].Path, freshTemp[0].When,
                NumberedList(freshTemp.Take(40)), subject: "temp-executables");
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// This picks the coarsest readable unit by truncation. 75 minutes gives "75 min", 3 hours (180
    /// minutes) gives "3 h", and 50 hours gives "2 days".
    /// </summary>
    static string Ago(TimeSpan span)
    {
        if (span.TotalMinutes < 90) return $"{(int)span.TotalMinutes} min";
        if (span.TotalHours < 48) return $"{(int)span.TotalHours} h";
        return $"{(int)span.TotalDays} days";
    }

    static DateTimeOffset? LastShutdown()
    {
        // A null key, or a value that is not a byte array, makes the result null instead of
        // throwing.
        using var key = Reg.Open(Microsoft.Win32.RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Windows");
        return key?.GetValue("ShutdownTime") is byte[] ft ? TimeUtil.FromFileTime(ft) : null;
    }

    // Extensions that make a Recent shortcut worth listing. Documents, photos and
    // media shortcuts are noise for this report.
    static readonly HashSet<string> ProgramLikeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".asi", ".scr", ".com", ".msi",
        ".zip", ".rar", ".7z", ".tar", ".gz", ".lua", ".ahk", ".bat", ".cmd", ".ps1", ".vbs", ".js", ".py", ".jar",
    };

    /// <summary>
    /// Path.GetExtension keeps the leading dot and returns an empty string for names without one.
    /// Such names never match.
    /// </summary>
    public static bool IsProgramLike(string path) => ProgramLikeExtensions.Contains(Path.GetExtension(path));

    /// <summary>
    /// Keys are zero-padded counters such as "#01" and "#02", so they sort in insertion order.
    /// Callers pass at most 40 items, which keeps the keys at two digits.
    /// </summary>
    public static Dictionary<string, string> NumberedList(IEnumerable<(string Path, DateTimeOffset? When)> items)
    {
        var values = new Dictionary<string, string>();
        var n = 0;
        foreach (var i in items)
            values[$"#{++n:00}"] = i.When.HasValue ? $"{i.When:u}  {i.Path}" : i.Path;
        return values;
    }

    static (int Count, DateTimeOffset? Modified) RecycleBinState()
    {
        string? sid;
        // The current user's SID selects that user's subfolder inside each drive's bin. If it is
        // null, the whole bin root is read instead.
        using (var identity = System.Security.Principal.WindowsIdentity.GetCurrent())
            sid = identity.User?.Value;
        // Extra drives carry their own $Recycle.Bin folders; each must be totalled,
        // otherwise full recycle bins read as empty.
        var count = 0;
        DateTimeOffset? modified = null;
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
        {
            var root = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin", sid ?? "");
            try
            {
                if (!Directory.Exists(root)) continue;
                count += Directory.EnumerateFiles(root, "$I*").Count();
                var write = new DateTimeOffset(Directory.GetLastWriteTimeUtc(root), TimeSpan.Zero);
                // Across drives, the latest folder write time is kept, so one recently changed bin
                // is enough.
                if (modified is null || write > modified) modified = write;
            }
            catch
            {
                // Inaccessible bins are skipped.
            }
        }
        return (count, modified);
    }

    static (int Count, DateTimeOffset? Modified) TempState(ScanContext context)
    {
        var temp = Path.GetTempPath();
        try
        {
            // Subfolders are not counted. Any access failure reports zero files with no time, and
            // a null time disables the Temp cleanup check.
            return (Directory.EnumerateFiles(temp).Count(), new DateTimeOffset(Directory.GetLastWriteTimeUtc(temp), TimeSpan.Zero));
        }
        catch
        {
            return (0, null);
        }
    }

    static (int Count, DateTimeOffset? Oldest) RecentState()
    {
        var recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        try
        {
            var files = new DirectoryInfo(recent).GetFiles("*.lnk");
            // The oldest shortcut is found by creation time, not last write. An empty folder gives
            // a null date rather than a minimum over nothing.
            return (files.Length, files.Length == 0 ? null : new DateTimeOffset(files.Min(f => f.CreationTimeUtc), TimeSpan.Zero));
        }
        catch
        {
            return (0, null);
        }
    }

    // Shortcuts in Recent whose target program-like files were opened within the window.
    static List<(string Path, DateTimeOffset? When)> RecentPrograms(ScanContext context)
    {
        var results = new List<(string Path, DateTimeOffset? When)>();
        var recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        if (!Directory.Exists(recent)) return results;

        foreach (var lnk in Directory.EnumerateFiles(recent, "*.lnk"))
        {
            // The shortcut's last write time stands in for when the target was opened, and older
            // shortcuts fall outside the scan's look-back cutoff.
            var opened = new DateTimeOffset(File.GetLastWriteTimeUtc(lnk), TimeSpan.Zero);
            if (opened < context.CutoffUtc) continue;

            // A .lnk without a resolvable target falls back to the shortcut's own name.
            var target = LnkParser.TargetPath(lnk) ?? Path.GetFileNameWithoutExtension(lnk);
            if (!IsProgramLike(target)) continue;

            results.Add((target, opened));
        }

        return results.OrderByDescending(x => x.When).ToList();
    }

    static List<(string Path, DateTimeOffset? When)> NewTempExecutables(CancellationToken ct)
    {
        var results = new List<(string Path, DateTimeOffset? When)>();
        // This uses its own fixed seven-day window, independent of the context's look-back cutoff.
        var cutoff = DateTime.UtcNow.AddDays(-7);
        try
        {
            // The search descends at most three folder levels below Temp and skips unreadable
            // entries instead of failing on them.
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 3 };
            foreach (var file in Directory.EnumerateFiles(Path.GetTempPath(), "*", options))
            {
                ct.ThrowIfCancellationRequested();
                var ext = Path.GetExtension(file);
                if (ext is not (".exe" or ".dll" or ".sys" or ".asi" or ".scr")) continue;
                var created = File.GetCreationTimeUtc(file);
                if (created >= cutoff) results.Add((file, new DateTimeOffset(created, TimeSpan.Zero)));
                // Collection stops once the list passes 500 entries, at 501, which bounds the time
                // spent on a large Temp tree.
                if (results.Count > 500) break;
            }
        }
        catch
        {
            // Temp may be inaccessible.
        }
        return results.OrderByDescending(x => x.When).ToList();
    }

    static void SessionHint(ScanContext context)
    {
        // Only executions with a timestamp and a path matching the launch check count. With none,
        // the nullable Max returns null rather than throwing.
        var launched = context.Executions
            .Where(e => e.Time.HasValue && GameProfile.FiveM.IsLaunchExecutable(e.Path))
            .Select(e => e.Time).Max();
        context.AddTimeline("Last FiveM / GTA launch", launched);
    }
}
