/*
 * Reads the Windows Prefetch folder and turns its records into execution records, artifact matches
 * and tampering findings. RunAsync parses every .pf file first, counting failures rather than
 * stopping. It then walks the parsed entries: each last-run time becomes an ExecutionRecord in the
 * shared ScanContext, the executable is matched against artifacts, and entries whose executable
 * name is a game process have their loaded-file list checked by InspectGameModules.
 * CheckPrefetchHealth runs last, over both the raw file list and the parsed entries, to judge
 * whether the folder looks cleared. A missing folder produces one finding and ends the run before
 * any parsing.
 */
using System.IO;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Reads every Prefetch (.pf) file. Prefetch proves that an executable ran — including ones renamed,
/// moved to a hidden location, or later deleted — and lists every DLL it loaded on the way.
/// </summary>
public sealed class PrefetchModule : IScanModule
{
    public string Name => "Prefetch";
    public string Description => "Parsing Windows Prefetch execution records";
    public bool RequiresElevation => true;

    /// <summary>
    /// Resolved on every access from the running system's Windows folder; CheckPrefetchHealth
    /// reuses it as the artifact path of its findings.
    /// </summary>
    public static string PrefetchDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Prefetch");

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        string dir = PrefetchDirectory;
        // A missing folder is itself reported as tampering with confidence 40, and the run ends
        // here, so no timeline entry or health checks are produced.
        if (!Directory.Exists(dir))
        {
            run.Report(FindingCategory.AntiForensics, Severity.Medium, EvidenceKind.Tampering, 40,
                "Prefetch folder is missing",
                "The Windows Prefetch folder does not exist. It is created by Windows and is normally only absent if it was deleted or prefetching is disabled.",
                dir);
            return Task.CompletedTask;
        }

        // Only the top level of the folder is listed, and only .pf files. This same array is later
        // handed to CheckPrefetchHealth, so its counts and dates include files that failed to
        // parse.
        var files = new DirectoryInfo(dir).GetFiles("*.pf");
        int parseFailures = 0;
        var entries = new List<PrefetchEntry>();

        foreach (var file in files)
        {
            // Cancellation is checked once per file, before the file is counted as examined.
            ct.ThrowIfCancellationRequested();
            run.Examined();
            try
            {
                // Any exception from the parser is caught and only counted, so one corrupt file
                // does not stop the rest of the folder from being read.
                entries.Add(PrefetchParser.Parse(file.FullName));
            }
            catch
            {
                parseFailures++;
            }
        }

        // Example: 3 failures among 200 files gives "3 of 200 prefetch files could not be parsed."
        // and marks the run partial, while the 197 parsed entries are still processed below.
        if (parseFailures > 0)
            run.Partial($"{parseFailures} of {files.Length} prefetch files could not be parsed.");

        foreach (var entry in entries)
        {
            // ExecutablePath is usually richer (it's the DOS path), fall back to the recorded name.
            string executable = entry.ExecutablePath ?? entry.ExecutableName;

            // One execution record is added per recorded run time, each carrying the entry's total
            // run count, so an entry with several last-run times adds several records to the
            // shared list.
            foreach (var lastRun in entry.LastRunTimes)
                context.Executions.Add(new ExecutionRecord(executable, lastRun, "Prefetch", entry.RunCount));

            // All run times are written in the sortable "u" format and joined with ", ", so two
            // recorded runs give two UTC stamps in one string.
            var evidenceMetadata = new Dictionary<string, string>
            {
                ["prefetchFile"] = Path.GetFileName(entry.SourceFile),
                ["runCount"] = entry.RunCount.ToString(),
                ["lastRunTimes"] = string.Join(", ", entry.LastRunTimes.Select(x => x.ToString("u"))),
                ["version"] = entry.Version.ToString(),
            };

            // Matched once per entry and stamped with LastRun, unlike the execution records above,
            // which get one per run time.
            context.MatchArtifact(run, executable, "Prefetch", EvidenceKind.Execution, entry.LastRun,
                evidenceMetadata);

            // The extension is stripped from the recorded name before the game-process check; only
            // entries that pass have their loaded files inspected.
            if (GameLocatorModule.IsGameProcessName(Path.GetFileNameWithoutExtension(entry.ExecutableName)))
                InspectGameModules(context, run, entry);
        }

        // Runs after every entry has been processed, because it needs both the raw file list and
        // the parsed entries.
        CheckPrefetchHealth(context, run, files, entries);
        return Task.CompletedTask;
    }

    /// <summary>
    /// The list of files a game process loaded. A gamehack often injects a DLL from a user folder,
    /// and that DLL appears here even after it has been deleted.
    /// </summary>
    private static void InspectGameModules(ScanContext context, ModuleRun run, PrefetchEntry entry)
    {
        // Each referenced file is mapped from its recorded volume form to a path by
        // ResolveVolumePath. Only .dll, .asi, .exe and .sys files, compared case-insensitively, go
        // on to the checks below.
        foreach (string loaded in entry.ReferencedFiles)
        {
            string path = PrefetchParser.ResolveVolumePath(loaded);
            string ext = Path.GetExtension(path).ToLowerInvariant();
            if (ext is not (".dll" or ".asi" or ".exe" or ".sys"))
                continue;

            var metadata = new Dictionary<string, string>
            {
                ["gamePrefetch"] = Path.GetFileName(entry.SourceFile),
                ["gameLastRun"] = entry.LastRun?.ToString("u") ?? "",
            };

            // When MatchArtifact returns a match, the generic check below is skipped for that
            // path, so each path goes through only one of the two.
            var match = context.MatchArtifact(run, path, entry.ExecutableName + " prefetch (loaded module)",
                EvidenceKind.Execution, entry.LastRun, metadata);
            if (match is not null)
                continue;

            // Files outside user-writable folders, and files inside the game's install folder or a
            // companion app folder, are not treated as suspicious.
            if (!PathUtil.IsUserWritableLocation(path) || IsExpectedGameLocation(context, path))
                continue;

            // A file that is gone gets Unknown state without verification. A trusted signature is
            // the only outcome that ends the check here.
            var signature = File.Exists(path) ? SignatureVerifier.Verify(path) : new SignatureInfo(SignatureState.Unknown, null);
            if (signature.IsTrusted)
                continue;

            // These keys are added to the same dictionary that was already passed to MatchArtifact
            // above.
            metadata["signature"] = signature.State.ToString();
            metadata["fileExists"] = File.Exists(path) ? "yes" : "no";

            // A file that is unsigned or gone and sits in a user folder inside a *game* process
            // image is the textbook DLL-injection artifact. Known overlays are reported at a lower level.
            bool knownOverlay = KnownApps.IsKnownOverlay(path);
            // Known overlays drop to Info severity with confidence 20, and anything else is High
            // with confidence 55. The file is hashed only if it still exists; otherwise sha256 is
            // null.
            run.Report(FindingCategory.HistoricalActivity,
                knownOverlay ? Severity.Info : Severity.High,
                EvidenceKind.Execution,
                knownOverlay ? 20 : 55,
                "Game process loaded an unsigned module from a user folder",
                $"Prefetch for {entry.ExecutableName} shows it loaded \"{path}\", which lives in a user-writable folder outside the game and FiveM directories and is {(File.Exists(path) ? "not signed" : "no longer on disk")}. This pattern is typical of DLL injection.",
                path: path, timestamp: entry.LastRun, metadata: metadata,
                sha256: File.Exists(path) ? FileHasher.Sha256(path) : null);
        }
    }

    // Companion apps that are expected beside a game but live outside its install folder.
    private static readonly string[] GameCompanionFolders = ["NVIDIA*", "Discord*", "Steam", "Rockstar Games"];

    /// <summary>
    /// True when the path lies in the detected game install, or in any install folder matched by
    /// GameCompanionFolders, where some entries carry a wildcard and others are exact names.
    /// </summary>
    internal static bool IsExpectedGameLocation(ScanContext context, string path) =>
        GameProfile.IsInstallPath(context.Game, path)
        || KnownApps.IsInInstallFolder(path, GameCompanionFolders);

    private static void CheckPrefetchHealth(ScanContext context, ModuleRun run,
        FileInfo[] files, List<PrefetchEntry> entries)
    {
        // The timeline entry uses the earliest creation time of all .pf files, parsed or not,
        // taken as UTC.
        if (files.Length > 0)
            context.AddTimeline("Oldest Prefetch record", new DateTimeOffset(files.Min(f => f.CreationTimeUtc), TimeSpan.Zero));

        // With fewer than 10 files, the near-empty finding is reported and the method returns, so
        // the age and FiveM checks below never run on such a folder.
        if (files.Length < 10)
        {
            // Prefetch counts as disabled when the SysMain Start value is 4 or EnablePrefetcher is
            // 0. Either case lowers the finding to Info with confidence 20 and appends an
            // explanation; otherwise the finding is Medium with confidence 45.
            bool disabled = Reg.GetInt(Microsoft.Win32.RegistryHive.LocalMachine,
                "SYSTEM\\CurrentControlSet\\Services\\SysMain", "Start") == 4
                || Reg.GetInt(Microsoft.Win32.RegistryHive.LocalMachine,
                    "SYSTEM\\CurrentControlSet\\Control\\Session Manager\\Memory Management\\PrefetchParameters",
                    "EnablePrefetcher") == 0;

            run.Report(FindingCategory.AntiForensics, disabled ? Severity.Info : Severity.Medium,
                EvidenceKind.Tampering, disabled ? 20 : 45,
                "Prefetch folder is almost empty",
                $"Only {files.Length} prefetch files exist. A normally used Windows system keeps hundreds; this usually means the folder was cleared." +
                (disabled ? " Prefetch is switched off on this PC (often by tuning tools), which stops it from being written and explains the empty folder (it is still a loss of execution history)." : ""),
                PrefetchDirectory,
                metadata: new() { ["fileCount"] = files.Length.ToString() });
            return;
        }

        // A Prefetch folder whose oldest record is only a few hours old, on a Windows installation
        // older than that, means the folder was cleared recently.
        DateTime oldest = files.Min(f => f.CreationTimeUtc);
        // Example: an oldest .pf created 5 hours ago on a system installed 30 days ago passes both
        // tests (under 12 hours, over 2 days) and yields a High finding. With no known install
        // date, the check is skipped.
        var sinceFirstRecord = DateTime.UtcNow - oldest;
        var lastBoot = context.System.LastBootTime;
        if (sinceFirstRecord < TimeSpan.FromHours(12) &&
            context.System.OsInstallDate is { } installed &&
            DateTimeOffset.UtcNow - installed > TimeSpan.FromDays(2))
        {
            run.Report(FindingCategory.AntiForensics, Severity.High, EvidenceKind.Tampering, 60,
                "Prefetch history starts only hours ago",
                $"The oldest prefetch file was created at {oldest:u} although Windows was installed on {installed:u}. Prefetch history appears to have been deleted recently.",
                PrefetchDirectory, timestamp: new DateTimeOffset(oldest, TimeSpan.Zero),
                metadata: new() { ["oldestPrefetch"] = oldest.ToString("u"), ["lastBoot"] = lastBoot?.ToString("u") ?? "" });
        }

        // Only parsed entries are checked, by a case-insensitive FIVEM prefix on the executable
        // name. The finding is raised only when a FiveM path was detected, and it points at
        // FiveMAppPath.
        if (!entries.Any(e => e.ExecutableName.StartsWith("FIVEM", StringComparison.OrdinalIgnoreCase)) &&
            context.Game.FiveMPath is not null)
        {
            run.Report(FindingCategory.AntiForensics, Severity.Info, EvidenceKind.Tampering, 20,
                "No FiveM prefetch records although FiveM is installed",
                "FiveM is installed but has no prefetch entries. Either it was not run recently, or its prefetch files were removed.",
                context.FiveMAppPath);
        }
    }
}
