/*
 * Searches the memory of selected Windows service hosts, explorer and unsigned programs in user
 * folders for file paths, host names and known content, and turns what it finds into findings.
 * RunAsync skips Quick scans, enables the debug privilege when elevated, and calls Run. Run builds
 * a job list from the running explorer processes and the service hosts returned by ServicesByPid,
 * then streams each process's memory through ReadMemory into either ExtractPaths or ExtractHosts.
 * Paths from all processes are merged into one Trace per normalized path before ReportTraces,
 * ReportHosts and SearchUnknownPrograms run, in that order. One stopwatch in Run, passed on as the
 * left function, caps the whole module at 90 seconds and each process at 20 seconds or the time
 * remaining, whichever is less.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Enumeration;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Native;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Reads the memory of Windows' own resident services - PcaSvc (Program Compatibility Assistant), DPS,
/// SysMain, DiagTrack, Appinfo and the DNS Client - plus explorer.exe, and records the file paths and host
/// names those processes hold since they were started. Nothing is written to the machine: memory is read,
/// text extracted and discarded. Program paths outside Windows and Program Files that no longer exist on
/// disk, or that are unsigned, are reported. Unsigned programs running from user folders are searched for
/// the definitions' content strings and YARA rules. Standard and Deep scans only.
/// </summary>
public sealed class MemoryStringsModule : IScanModule
{
    public string Name => "MemoryStrings";
    public string Description =>
        "Searching memory of Windows services and unknown programs for cheat traces";
    /// <summary>
    /// The module also runs without elevation, but then the service hosts can't be opened and only
    /// explorer is searched (see the partial note in Run).
    /// </summary>
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // Quick scans get only a note and no memory is read.
        if (context.Options.ScanType == "Quick")
        {
            run.Note("Runs in Standard and Deep scans.");
            return Task.CompletedTask;
        }

        // The debug privilege is tried only when elevated, and the flag records success so that
        // LeaveDebugMode is called only after EnterDebugMode worked.
        var debug = false;
        if (context.IsElevated)
        {
            try { Process.EnterDebugMode(); debug = true; }
            catch { run.Note("SeDebugPrivilege unavailable."); }
        }
        // The finally drops the privilege again even when Run throws, including on cancellation.
        try { Run(context, run, ct); }
        finally
        {
            if (debug) { try { Process.LeaveDebugMode(); } catch { } }
        }
        // All work is synchronous, so the task returned is always already complete.
        return Task.CompletedTask;
    }

    /// <summary>
    /// One merged record per normalized path across all searched processes. Source and Pid name the
    /// process whose record is kept, Kind is Execution or Live, and Time is the newest DPS run time
    /// seen for the path, or null when none was found.
    /// </summary>
    private sealed class Trace
    {
        public required NormalizedPath Path;
        public required string Source;
        public required int Pid;
        public EvidenceKind Kind;
        public DateTimeOffset? Time;
    }

    private static void Run(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // left() is shared with ReportTraces and SearchUnknownPrograms; it goes to zero or below
        // once 90 seconds have passed since this point.
        var clock = Stopwatch.StartNew();
        TimeSpan left() => ModuleBudget - clock.Elapsed;

        // This note is written on every Standard and Deep run, whatever else happens.
        run.Note("csrss.exe is a protected Windows process: its memory can't be read without a kernel driver, " +
                 "which BelveVan does not use. Staff who need it can check it by hand (System Informer, csrss.exe, Memory, Strings).");

        // HostsTarget selects host name extraction instead of path extraction; RecordsRuns makes
        // full .exe paths from that process count as runs.
        var jobs = new List<(int Pid, string Name, bool HostsTarget, bool RecordsRuns)>();
        // Each explorer process gets a path job that neither extracts host names nor records runs;
        // the Process object is disposed as soon as its id is taken.
        foreach (var explorer in Process.GetProcessesByName("explorer"))
            using (explorer) jobs.Add((explorer.Id, "explorer", false, false));

        // When the service list can't be read, services is null, a partial note is written and
        // only the explorer jobs remain.
        var services = ServicesByPid(out var serviceError);
        if (services == null)
            run.Partial($"The list of Windows services could not be read (error {serviceError}).");
        else foreach (var (pid, serving) in services)
        {
            // svchost hosts other services too; only the trace sources are named, the rest are counted.
            var names = serving.Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The traced entries keep the order of TraceServices, so the label lists them in that
            // order.
            var traced = TraceServices.Where(t => names.Contains(t.Name)).ToList();
            if (traced.Count == 0) continue;
            var label = "svchost hosting " + string.Join(", ", traced.Select(w => w.Display));
            // Example: a host running PcaSvc and three other services is labelled "svchost hosting
            // Program Compatibility Assistant service (and 3 other service(s))".
            if (serving.Count > traced.Count) label += $" (and {serving.Count - traced.Count} other service(s))";
            // Distinct over HostsTarget yields at most two jobs per host. A svchost running
            // Dnscache together with another traced service is read twice, once for host names and
            // once for paths. RecordsRuns holds only when PcaSvc shares the host and SysMain does
            // not.
            foreach (var target in traced.Select(w => w.HostsTarget).Distinct())
                jobs.Add((pid, label, target, names.Contains("PcaSvc") && !names.Contains("SysMain")));
        }
        // Unelevated, the service host jobs are still queued but fail to open; this note explains
        // it, and the per-process open failures below are then not reported.
        if (!context.IsElevated)
            run.Partial("Not running as administrator: only explorer's memory could be searched.");

        // running is null when the service list could not be read, which makes every traced
        // service count as not running. The note below is written only when the list was read.
        var running = services?.Values.SelectMany(s => s).Select(s => s.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var notRunning = TraceServices.Where(t => running == null || !running.Contains(t.Name)).Select(t => t.Name).ToList();
        if (services != null && notRunning.Count > 0)
            run.Note("Not running, so not searched: " + string.Join(", ", notRunning) + ".");

        // searched holds one label per process read; traces and domains collect results across all
        // jobs.
        var searched = new List<string>();
        var traces = new Dictionary<string, Trace>(StringComparer.OrdinalIgnoreCase);
        var domains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var (pid, name, hostsTarget, recordsRuns) in jobs)
        {
            // Cancellation is checked before each process. When the module budget is spent the
            // loop stops, but ReportTraces, ReportHosts and SearchUnknownPrograms still run, and
            // their own left() checks end the timed parts at once.
            ct.ThrowIfCancellationRequested();
            if (left() <= TimeSpan.Zero)
            {
                run.Partial($"Stopped after {ModuleBudget.TotalSeconds:0} s; not every service's memory was searched.");
                break;
            }
            // Fresh sets for each process: paths holds cleaned path text, and dps maps the same
            // cleaned text to its newest DPS run time.
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var dps = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
            var hosts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Service hosts and explorer are read without mapped and image sections. The budget is
            // the smaller of 20 s and the time left: with 80 s of the module used, this process
            // gets 10 s.
            var read = ReadMemory(pid, false, Min(ProcessBudget, left()), ct, (buffer, length) =>
            {
                if (hostsTarget)
                    ExtractHosts(buffer.AsSpan(0, length), hosts);
                else
                    ExtractPaths(buffer.AsSpan(0, length), paths, dps);
            });
            // A process that could not be opened is reported only when elevated, because
            // unelevated failures are already covered by the note above; the job is then skipped.
            if (!read.Opened)
            {
                if (context.IsElevated)
                    run.Partial($"{name} could not be opened (Windows error {read.Error}{(read.Error == 5 ? ": access denied, protected process" : "")}).");
                continue;
            }
            // Opened but with nothing readable is a partial result, and no paths or hosts are used
            // from it.
            if (read.BytesRead == 0) { run.Partial($"No memory of {name} could be read."); continue; }
            if (read.TimedOut) run.Partial($"{name}: only part of its memory was searched (time limit).");
            // Sizes are whole megabytes by shifting: 1,572,864 bytes shows as 1 MB.
            searched.Add($"{name}{(hostsTarget ? " (host names)" : "")} {read.BytesRead >> 20} MB");

            if (hostsTarget)
            {
                // Host name jobs only count and collect names; their hosts are matched later in
                // ReportHosts.
                run.Examined(hosts.Count);
                domains.UnionWith(hosts);
                continue;
            }

            // Examined counts the distinct cleaned paths of this process.
            run.Examined(paths.Count);
            foreach (var raw in paths)
            {
                // The normalized path is the merge key, while raw is used for the DPS lookup
                // because ExtractPaths keyed dps by the same cleaned text it stored in paths.
                var np = PathNormalizer.Normalize(raw);
                // A path with its own DPS run time, or a full program path held by the PcaSvc host, records a run.
                var selfReported = dps.TryGetValue(raw, out var selfTime);
                var isExe = np.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
                // Only Execution or Live is chosen here. A path seen in several processes
                // keeps the first process's source, unless a later one records a run and the first
                // did not.
                var kind = selfReported || (recordsRuns && isExe && np.IsFullPath) ? EvidenceKind.Execution : EvidenceKind.Live;
                // A new path takes this process as its source; an existing Live trace is taken
                // over by a later process that records a run.
                if (!traces.TryGetValue(np.Path, out var existing))
                    traces[np.Path] = existing = new Trace { Path = np, Source = $"{name} memory", Pid = pid, Kind = kind };
                else if (kind == EvidenceKind.Execution && existing.Kind != EvidenceKind.Execution)
                {
                    existing.Kind = kind;
                    existing.Source = $"{name} memory";
                    existing.Pid = pid;
                }
                // Time keeps the newest DPS time from any process, even when Kind and Source came
                // from a different one.
                if (selfReported && (existing.Time is null || selfTime > existing.Time))
                    existing.Time = selfTime;
            }
        }
        // The searched list is noted only when at least one process yielded memory.
        if (searched.Count > 0) run.Note("Searched: " + string.Join("; ", searched) + ".");

        // This order matters: ReportHosts needs the domains from the loop above, and all three
        // steps share the same left() budget.
        ReportTraces(context, run, traces.Values, left, ct);
        ReportHosts(context, run, domains);
        SearchUnknownPrograms(context, run, left, ct);
    }

    /// <summary>
    /// Per-process and whole-module wall-clock limits; Run passes the smaller of the per-process
    /// limit and the module time left.
    /// </summary>
    private static readonly TimeSpan ProcessBudget = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan ModuleBudget = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Returns the shorter of two spans.
    /// </summary>
    private static TimeSpan Min(TimeSpan a, TimeSpan b) => a < b ? a : b;

    // Identifying traces come before the host names, which only corroborate.
    private static readonly (string Name, string Display, bool HostsTarget)[] TraceServices =
    [
        ("PcaSvc", "Program Compatibility Assistant service", false),
        ("DPS", "Diagnostic Policy Service", false),
        ("SysMain", "SysMain (Superfetch) service", false),
        ("DiagTrack", "Connected User Experiences and Telemetry service", false),
        ("Appinfo", "Application Information service (elevated launches)", false),
        ("Dnscache", "DNS Client service", true),
    ];

    /// <summary>
    /// Only the first 300 outside paths, in ReportTraces' order of runs first and newest first, are
    /// checked on disk.
    /// </summary>
    private const int MaxUnknownPaths = 300;
    /// <summary>
    /// Files larger than 50 MB are listed as unsigned without being matched or hashed.
    /// </summary>
    private const long MaxHashBytes = 50L << 20;

    /// <summary>
    /// Two passes: first every trace is name-matched and full .exe paths become execution records;
    /// then unmatched program paths outside ordinary locations are checked on disk and split into
    /// gone and unsigned lists for ReportGone and ReportUnsigned.
    /// </summary>
    private static void ReportTraces(ScanContext context, ModuleRun run, IEnumerable<Trace> all, Func<TimeSpan> left, CancellationToken ct)
    {
        // Recorded runs first, newest first.
        var ordered = all.OrderByDescending(t => t.Kind == EvidenceKind.Execution).ThenByDescending(t => t.Time).ToList();
        // Name match results for bare file names are cached here; full paths are queried each
        // time.
        var matched = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var outside = new List<Trace>();
        foreach (var trace in ordered)
        {
            ct.ThrowIfCancellationRequested();
            // Every full .exe path becomes an execution record, whether or not it matches a
            // definition or still exists.
            var path = trace.Path.Path;
            // Execution records are made only for full program paths.
            if (trace.Path.IsFullPath && path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                context.Executions.Add(new ExecutionRecord(path, trace.Time, trace.Source));
            // A trace whose name matches the database is reported through MatchArtifact and is not
            // checked on disk.
            var nameMatched = !trace.Path.IsFullPath
                ? matched.TryGetValue(path, out var known) ? known : matched[path] = context.Database.MatchName(path) != null
                : context.Database.MatchName(path) != null;
            // Otherwise only full paths with .exe, .dll or .sys outside Windows, Program Files,
            // the game and this program go on to the disk check; everything else is dropped
            // silently.
            if (nameMatched)
                context.MatchArtifact(run, path, trace.Source, trace.Kind, trace.Time, Meta(trace));
            else if (trace.Path.IsFullPath
                     && ProgramExtensions.Contains(Path.GetExtension(path)) && !IsOrdinaryLocation(context, path))
                outside.Add(trace);
        }
        // The cap is only noted here; the loop below takes the first 300.
        if (outside.Count > MaxUnknownPaths)
            run.Note($"{outside.Count} program paths from memory are outside Windows and Program Files; the first {MaxUnknownPaths} were checked on disk.");

        // Program paths outside the ordinary locations are checked on disk: missing files and files on drives
        // that are not connected are listed as gone; present files without a trusted signature are matched and
        // hashed, and listed as unsigned when they match nothing.
        var volumeDrives = new Dictionary<string, DriveType>(StringComparer.OrdinalIgnoreCase);
        // Drives are keyed by their first two characters, such as "C:" from "C:\"; a drive whose
        // type throws is left out and then counts as neither network nor known.
        foreach (var drive in DriveInfo.GetDrives())
        {
            try { volumeDrives[drive.Name[..2]] = drive.DriveType; }
            catch (IOException) { }
        }
        // gone pairs each trace with its drive description; unsigned carries the signature state
        // and a hash when one was computed.
        var gone = new List<(Trace Trace, string? Drive)>();
        var unsigned = new List<(Trace Trace, SignatureInfo Signature, string? Sha256)>();
        // Cancellation and the module budget are checked before every path.
        foreach (var trace in outside.Take(MaxUnknownPaths))
        {
            ct.ThrowIfCancellationRequested();
            if (left() <= TimeSpan.Zero) { run.Partial("Stopped checking program paths from memory on disk (time limit)."); break; }
            var path = trace.Path.Path;
            // A UNC path can belong to a server that is down or asleep: checking it could stall for seconds.
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) continue;
            // A mapped network drive is skipped for the same stalling reason as UNC paths.
            if (volumeDrives.TryGetValue(path[..2], out var volume) && volume == DriveType.Network) continue;
            // The text "drive that is no longer connected" serves both as the description shown to
            // staff and as the marker compared below and in ReportGone; an unknown volume gets it
            // without calling Location.
            var drive = trace.Path.VolumeKnown ? UsbHistoryModule.Location(path, volumeDrives) : "drive that is no longer connected";
            // A disconnected drive or a missing file both end in the gone list; File.Exists is not
            // called for a disconnected drive.
            if (drive == "drive that is no longer connected" || !File.Exists(path))
            {
                gone.Add((trace, drive));
                continue;
            }
            // A trusted signature ends the check with no output for that path.
            var signature = SignatureVerifier.Verify(path);
            if (signature.IsTrusted) continue;
            long length;
            // When the length can't be read, the path is dropped entirely, appearing in neither
            // list.
            try { length = new FileInfo(path).Length; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            // Oversized files skip MatchArtifact and hashing and go straight to the unsigned list
            // with a null hash.
            if (length > MaxHashBytes) { unsigned.Add((trace, signature, null)); continue; }
            // A non-null result means MatchArtifact matched the file, so it is not listed again as
            // unsigned.
            if (context.MatchArtifact(run, path, trace.Source, trace.Kind, trace.Time, Meta(trace)) != null) continue;
            // Only files up to 50 MB that matched nothing are hashed.
            unsigned.Add((trace, signature, FileHasher.Sha256(path)));
        }
        // Both report steps run even when the loop stopped early, using whatever was collected.
        ReportGone(run, gone);
        ReportUnsigned(run, unsigned);
    }

    /// <summary>
    /// Ordinary means under Windows, either Program Files folder, the game's install path, or this
    /// program's own executable.
    /// </summary>
    private static bool IsOrdinaryLocation(ScanContext context, string path) =>
        PathUtil.IsWindowsPath(path) || PathUtil.IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles)) ||
        PathUtil.IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)) ||
        GameProfile.IsInstallPath(context.Game, path) || string.Equals(path, OwnPath.Value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Computed once per process; when the executable path is unknown it is null and the equality
    /// test in IsOrdinaryLocation is false.
    /// </summary>
    private static readonly Lazy<string?> OwnPath = new(() => Environment.ProcessPath is { } p ? PathNormalizer.Normalize(p).Path : null);

    /// <summary>
    /// A new dictionary on each call, so callers can add their own keys without touching other
    /// findings.
    /// </summary>
    private static Dictionary<string, string?> Meta(Trace trace) => new()
    {
        ["memoryOf"] = trace.Source,
        ["pid"] = trace.Pid.ToString()
    };

    /// <summary>
    /// Splits the gone list into up to ten individual run findings and one summary finding for the
    /// rest.
    /// </summary>
    private static void ReportGone(ModuleRun run, List<(Trace Trace, string? Drive)> gone)
    {
        // Recorded program runs first, capped, each with the process that held the record; the rest summarized.
        var executables = gone.Where(g => g.Trace.Kind == EvidenceKind.Execution && g.Trace.Path.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)).Take(10).ToList();
        foreach (var (trace, drive) in executables)
        {
            var path = trace.Path.Path;
            // Without a DPS time the finding says only that the run happened since the last start,
            // since these records live in memory for the current session.
            var when = trace.Time is { } t ? $" at {t:u}" : " since the PC was last started";
            // The same marker text set in ReportTraces decides which of the two titles and
            // explanations is used.
            var unplugged = drive == "drive that is no longer connected";
            var metadata = Meta(trace);
            metadata["fileExists"] = "no";
            if (drive != null) metadata["drive"] = drive;
            // Individual gone runs are Medium severity, Execution kind, confidence 25.
            run.Report(FindingCategory.LiveProcess, Severity.Medium, EvidenceKind.Execution, 25,
                $"{(unplugged ? "Program ran from a drive that is not connected now: " : "Program ran and has been deleted since: ")}{Path.GetFileName(path)}",
                $"The {trace.Source} records that \"{path}\" was started{when}. " +
                (unplugged
                    ? "Its drive is not connected now (a USB stick, an unplugged or unmounted drive). " +
                      "Running a tool from a stick and unplugging it leaves no file behind, but most such programs are portable apps and installers."
                    : "The file is no longer there. Installers, updaters and portable tools often remove themselves, " +
                      "so this alone means little; compare the name with the other execution records."),
                path: path, timestamp: trace.Time, metadata: metadata);
        }
        // The rest includes recorded runs beyond the first ten as well as all Live paths and
        // non-.exe files.
        var others = gone.Except(executables).ToList();
        if (others.Count == 0) return;
        // The summary uses the latest known time; Max over nullable values ignores nulls and is
        // null when no trace has a time. At most 40 paths are listed, each with its drive
        // description when it has one.
        run.Report(FindingCategory.LiveProcess, Severity.Info, EvidenceKind.Live, 10,
            $"{others.Count} program file(s) named in Windows' memory no longer exist",
            "Windows services and explorer still hold these program paths from earlier in this session, but the " +
            "files are gone or on a drive that is not connected now. Usually installers, updaters and temporary " +
            "files; listed so staff can spot a tool name they know.",
            null, others.Max(r => r.Trace.Time), new Dictionary<string, string?>
            {
                ["source"] = string.Join(", ", others.Select(r => r.Trace.Source).Distinct()),
                ["paths"] = string.Join("\n", others.Take(40).Select(r => r.Drive == null ? r.Trace.Path.Path : $"{r.Trace.Path.Path}  ({r.Drive})"))
            }, "memory-deleted-programs");
    }

    /// <summary>
    /// Mirrors ReportGone for files that exist but carry no trusted signature.
    /// </summary>
    private static void ReportUnsigned(ModuleRun run, List<(Trace Trace, SignatureInfo Signature, string? Sha256)> unsigned)
    {
        // Recorded runs from user folders are listed one by one, capped; the rest summarized.
        var listed = unsigned.Where(u => u.Trace.Kind == EvidenceKind.Execution && PathUtil.IsUserWritableLocation(u.Trace.Path.Path)
            && !KnownApps.IsKnownOverlay(u.Trace.Path.Path)).Take(10).ToList();
        foreach (var (trace, signature, hash) in listed)
        {
            var path = trace.Path.Path;
            var metadata = Meta(trace);
            // The signature state name is stored so staff can tell an unsigned file from a bad
            // signature.
            metadata["signature"] = signature.State.ToString();
            // Individual unsigned runs are Medium severity, Execution kind, confidence 25, with
            // the hash when one was computed.
            run.Report(FindingCategory.LiveProcess, Severity.Medium, EvidenceKind.Execution, 25,
                $"Unsigned program from a user folder was started: {Path.GetFileName(path)}",
                $"The {trace.Source} records that \"{path}\" was started" +
                (trace.Time is { } t ? $" at {t:u}" : "") +
                ". It is not digitally signed and its hash matches no known cheat. Many small tools, game mods and " +
                "self-made programs are unsigned too, so this is a lead for staff, not proof.",
                path: path, timestamp: trace.Time, metadata: metadata, sha256: hash);
        }
        // The rest includes Live paths, runs outside user folders, known overlays and runs beyond
        // the first ten.
        var rest = unsigned.Except(listed).ToList();
        if (rest.Count == 0) return;
        // The summary has no path or timestamp and lists at most 40 paths.
        run.Report(FindingCategory.LiveProcess, Severity.Info, EvidenceKind.Live, 10,
            $"{rest.Count} unsigned program file(s) named in Windows' memory",
            "Program files outside Windows and Program Files that Windows services or explorer touched this " +
            "session and that carry no digital signature. Their hashes match no known cheat; most are ordinary " +
            "unsigned tools and mods. Listed for context.",
            null, null, new Dictionary<string, string?>
            {
                ["source"] = string.Join(", ", rest.Select(r => r.Trace.Source).Distinct()),
                ["paths"] = string.Join("\n", rest.Take(40).Select(r => r.Trace.Path.Path))
            }, "memory-unsigned-programs");
    }

    /// <summary>
    /// Host names found in the DNS Client service's memory that match a domain indicator, one finding per
    /// indicator, skipping indicators the DNS cache module already reported. Always at Live strength:
    /// a looked-up name does not show that a cheat ran.
    /// </summary>
    private static void ReportHosts(ScanContext context, ModuleRun run, HashSet<string> hosts)
    {
        // Nothing is done without collected hosts or without domain indicators in the definitions.
        if (hosts.Count == 0 || !context.Database.HasDomains) return;
        // Skipping relies on DnsCache findings already being in context.Findings, so it only takes
        // effect when that module ran earlier in the scan.
        var already = context.Findings.Where(f => f.Module == "DnsCache").Select(f => f.IndicatorId).ToHashSet();
        // Hosts are matched one by one, those whose indicator was already reported are dropped,
        // and the remainder are grouped by indicator id, giving one finding per indicator.
        foreach (var group in hosts.Select(h => (Host: h, Match: DnsCacheModule.MatchHost(context.Database, h)))
                     .Where(x => x.Match != null && !already.Contains(x.Match!.Indicator.Id)).GroupBy(x => x.Match!.Indicator.Id))
        {
            var indicator = group.First().Match!.Indicator;
            // Sorting is ordinal so that list[0], the subject, is stable: for "x.b.test" and
            // "a.test" the subject is "a.test". The title shows up to three hosts, the reason
            // five, the metadata ten.
            var list = group.Select(x => x.Host).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.Ordinal).ToList();
            // Fixed at Live kind, Medium severity and confidence 35, whatever the indicator's own
            // confidence.
            run.Report(new Finding
            {
                Category = FindingCategory.HistoricalActivity, Severity = Severity.Medium, Kind = EvidenceKind.Live, Confidence = 35,
                Title = $"{indicator.Name} website name in the DNS Client's memory ({string.Join(", ", list.Take(3))})",
                Reason = $"The memory of the Windows DNS Client service holds {string.Join(", ", list.Take(5))}, " +
                         $"listed for {indicator.Name}. Something on this PC looked up that address since Windows was started, " +
                         "even if the entry has left the DNS cache. Browsers also look up addresses of links on pages and " +
                         "search results that were never opened, so this does not show a cheat ran.",
                IndicatorId = indicator.Id,
                Subject = list[0],
                Metadata = new Dictionary<string, string?>
                {
                    ["source"] = "DNS Client service memory",
                    ["matchedOn"] = "website",
                    ["indicatorType"] = indicator.Type,
                    ["hosts"] = string.Join("\n", list.Take(10))
                }
            });
        }
    }

    /// <summary>
    /// Searches the memory of unsigned programs running from user folders for the definitions' content
    /// strings and, when content scanning is on, YARA rules.
    /// </summary>
    private static void SearchUnknownPrograms(ScanContext context, ModuleRun run, Func<TimeSpan> left, CancellationToken ct)
    {
        // Content needles come from the definitions through FileSystemModule, and the same matcher
        // is used here on memory.
        var needles = FileSystemModule.ContentNeedles(context);
        // YARA runs only when content scanning is enabled and the definitions contain rules.
        var yara = context.Options.ContentScan && context.Database.Yara.Count > 0;
        // With neither needles nor YARA rules there is nothing to search for, so no process is
        // opened.
        if (needles.Count == 0 && !yara)
        {
            run.Note("The definitions have no content strings or YARA rules; running programs were not searched.");
            return;
        }
        // examined counts every process attempted, including those that could not be read, against
        // the limit of 12.
        var examined = 0;
        // Candidates arrive newest first, so the limit keeps the most recently started programs.
        foreach (var (pid, path, sessionSeen) in SuspiciousProcesses(context))
        {
            ct.ThrowIfCancellationRequested();
            // Reaching the process limit or the end of the time budget stops the search with a
            // partial note naming which of the two applied.
            if (examined >= MaxSuspiciousProcesses || left() <= TimeSpan.Zero)
            {
                run.Partial(examined >= MaxSuspiciousProcesses
                    ? $"Only the first {MaxSuspiciousProcesses} unknown programs were searched."
                    : "Stopped searching running programs (time limit).");
                break;
            }
            examined++;
            // found collects content strings across all pieces of this process; yaraHits keeps one
            // match per rule.
            var found = new HashSet<string>(StringComparer.Ordinal);
            var yaraHits = new List<YaraMatch>();
            // Unlike the service jobs, mapped and image sections are read here, so content in the
            // loaded program image is searched too.
            var read = ReadMemory(pid, true, Min(ProcessBudget, left()), ct,
                (buffer, length) =>
                {
                    // ScanContent runs on each piece, and the overlap carried between pieces lets
                    // a string split across two pieces still be found.
                    if (needles.Count > 0) found.UnionWith(FileSystemModule.ScanContent(buffer.AsSpan(0, length), needles));
                    // Only the first match of each rule is kept; later matches of the same rule in
                    // other pieces are dropped.
                    if (yara)
                        foreach (var match in YaraLite.Scan(context.Database.Yara, buffer, length, memory: true))
                            if (yaraHits.All(h => h.Rule != match.Rule)) yaraHits.Add(match);
                });
            // Opened but unreadable means the process view is incomplete, so it counts as partial.
            if (!read.Opened || read.BytesRead == 0)
            {
                // The Windows error is shown only when the process could not be opened; opened
                // with nothing read gives the plain message.
                run.Partial($"{Path.GetFileName(path)} could not be read{(read.Opened ? "" : $" (Windows error {read.Error})")}.");
                continue;
            }
            // A timed-out read still reports what it found, with a partial note.
            if (read.TimedOut) run.Partial($"{Path.GetFileName(path)}: only part of its memory was searched (time limit).");
            // Examined counts one per process actually read.
            run.Examined(1);
            var metadata = new Dictionary<string, string?> { ["source"] = "process memory", ["pid"] = pid.ToString() };
            // The file on disk is hashed only when something was found, and the same hash goes on
            // every finding for this process.
            var sha256 = found.Count > 0 || yaraHits.Count > 0 ? FileHasher.Sha256(path) : null;
            // All strings found in this process are matched together, yielding at most one content
            // finding.
            if (found.Count > 0)
                if (context.Database.MatchContent(found) is { } match)
                {
                    metadata["matchedOn"] = "memory strings";
                    metadata["matchedStrings"] = match.MatchedValue;
                    // Confidence is clamped to 55–65: an indicator confidence of 80 gives 65, and
                    // 40 gives 55.
                    run.Report(new Finding
                    {
                        Category = FindingCategory.LiveProcess, Severity = Severity.High, Kind = EvidenceKind.Presence,
                        Confidence = Math.Min(Math.Max(match.Indicator.Confidence, 55), 65),
                        Title = $"{match.Indicator.Name} found in the memory of {Path.GetFileName(path)}",
                        Reason = $"The running program \"{path}\" holds strings that identify {match.Indicator.Name} in its memory " +
                                 $"({match.MatchedValue}). Packed loaders hide these strings on disk and unpack them when they run, " +
                                 "so this holds even if the file looks clean.",
                        ArtifactPath = path,
                        Sha256 = sha256,
                        IndicatorId = match.Indicator.Id,
                        Timestamp = sessionSeen,
                        Subject = PathUtil.FileNameKey(path),
                        Metadata = metadata
                    });
                }
            // One finding per matched YARA rule. The metadata is copied after the content step, so
            // "matchedStrings" from a content match carries over and "matchedOn" is overwritten
            // with "YARA".
            foreach (var yaraHit in yaraHits)
            {
                var yaraMetadata = new Dictionary<string, string?>(metadata) { ["matchedOn"] = "YARA", ["yaraRule"] = yaraHit.Rule.Name };
                // At most ten matched YARA strings are stored.
                if (yaraHit.Strings.Count > 0) yaraMetadata["yaraStrings"] = string.Join(", ", yaraHit.Strings.Take(10));
                run.Report(new Finding
                {
                    Category = FindingCategory.LiveProcess,
                    Severity = yaraHit.Rule.Severity,
                    Kind = EvidenceKind.Presence,
                    Confidence = yaraHit.Rule.Confidence,
                    Title = $"YARA rule {yaraHit.Rule.Name} matched in the memory of {Path.GetFileName(path)}",
                    Reason = $"The running program \"{path}\" matches the YARA rule \"{yaraHit.Rule.Name}\" in memory: {yaraHit.Rule.Description}.",
                    ArtifactPath = path,
                    Sha256 = sha256,
                    IndicatorId = "YARA:" + yaraHit.Rule.Name,
                    Timestamp = sessionSeen,
                    Subject = PathUtil.FileNameKey(path),
                    Metadata = yaraMetadata
                });
            }
        }
        // Written only when not a single process was attempted.
        if (examined == 0) run.Note("No unsigned programs from user folders were running.");
    }

    /// <summary>
    /// Upper limit on unknown programs whose memory is read in one run.
    /// </summary>
    private const int MaxSuspiciousProcesses = 12;

    // Running programs from user-writable folders without a trusted signature, newest first.
    private static IEnumerable<(int Pid, string Path, DateTimeOffset? SessionSeen)> SuspiciousProcesses(ScanContext context)
    {
        // The scanner's own process is excluded, since its memory holds the definitions' strings.
        var self = Environment.ProcessId;
        var suspects = new List<(int Pid, string Path, DateTimeOffset? SessionSeen)>();
        // Each Process object is disposed after its checks, whether it is kept or not.
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                // Process ids 0 and 4 are the idle and System processes, which are never
                // candidates.
                if (process.Id is 0 or 4 || process.Id == self) continue;
                // lsass and csrss are excluded by name before any query is made.
                if (process.ProcessName.Equals("lsass", StringComparison.OrdinalIgnoreCase)
                    || process.ProcessName.Equals("csrss", StringComparison.OrdinalIgnoreCase)) continue;
                // explorer needs no special case: its Windows path ends the check early.
                var (path, sessionSeen) = ProcessModule.QueryProcess(process.Id);
                // A process whose path can't be queried is skipped, as are the game's own
                // programs.
                if (path == null || GameProfile.IsInstallPath(context.Game, path)) continue;
                if (PathUtil.IsWindowsPath(path)) continue;
                if (!PathUtil.IsUserWritableLocation(path) || KnownApps.IsKnownOverlay(path)) continue;
                // The signature check comes last because it reads the file, after the cheaper path
                // checks have ruled most processes out.
                if (SignatureVerifier.Verify(path).IsTrusted) continue;
                suspects.Add((process.Id, path, sessionSeen));
            }
        }
        // Newest first by session time; processes with no time sort last.
        return suspects.OrderByDescending(x => x.SessionSeen);
    }

    // -- Service process scanning --------------------------------------------------------------------------

    private const uint SC_MANAGER_ENUMERATE_SERVICE = 0x0004;
    /// <summary>
    /// This level returns ENUM_SERVICE_STATUS_PROCESS entries, which carry the host process id of
    /// each service.
    /// </summary>
    private const int SC_ENUM_PROCESS_INFO = 0;
    private const uint SERVICE_WIN32 = 0x30; // own-process and shared-process
    /// <summary>
    /// Limits the enumeration to active services, so stopped services never appear in the map.
    /// </summary>
    private const uint SERVICE_ACTIVE = 0x1;
    /// <summary>
    /// Returned while more entries remain; the resume handle then continues from where the call
    /// stopped.
    /// </summary>
    private const int ERROR_MORE_DATA = 234;

    /// <summary>
    /// Mirrors ENUM_SERVICE_STATUS_PROCESSW: two string pointers followed by the nine
    /// SERVICE_STATUS_PROCESS fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct EnumServiceStatusProcess
    {
        /// <summary>
        /// Both name pointers point into the enumeration buffer, so they are read before that
        /// buffer is freed.
        /// </summary>
        public nint ServiceName;
        public nint DisplayName;
        public uint ServiceType;
        public uint CurrentState;
        public uint ControlsAccepted;
        public uint Win32ExitCode;
        public uint ServiceSpecificExitCode;
        public uint CheckPoint;
        public uint WaitHint;
        public uint ProcessId;
        public uint ServiceFlags;
    }

    /// <summary>
    /// Closes the service manager handle through CloseServiceHandle when disposed; zero and -1
    /// count as invalid.
    /// </summary>
    private sealed class ServiceManagerHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        public ServiceManagerHandle() : base(true) { }
        protected override bool ReleaseHandle() => CloseServiceHandle(handle);
    }

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern ServiceManagerHandle OpenSCManager(string? machineName, string? databaseName, uint desiredAccess);

    /// <summary>
    /// resumeHandle carries the enumeration position from one call to the next.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool EnumServicesStatusEx(ServiceManagerHandle scm, int infoLevel, uint serviceType, uint serviceState,
        nint services, int bufferSize, out int bytesNeeded, out int servicesReturned, ref int resumeHandle, string? groupName);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool CloseServiceHandle(nint handle);

    /// <summary>Running services keyed by host process, with display names; null with the Windows error when the list can't be read.</summary>
    internal static Dictionary<int, List<(string Name, string Display)>>? ServicesByPid(out int error)
    {
        // error stays 0 unless the manager can't be opened or enumeration fails with something
        // other than ERROR_MORE_DATA.
        error = 0;
        using var scm = OpenSCManager(null, null, SC_MANAGER_ENUMERATE_SERVICE);
        // The open failure's Windows error is handed back to Run for its partial note.
        if (scm.IsInvalid) { error = Marshal.GetLastPInvokeError(); return null; }
        var result = new Dictionary<int, List<(string, string)>>();
        // Start with a buffer large enough for a typical service list.
        int resume = 0, size = 64 * 1024;
        // At most 16 calls. A call that returns entries advances the resume handle; a call that
        // returns none grows the buffer. If the loop runs out, the services gathered so far are
        // returned.
        for (var attempt = 0; attempt < 16; attempt++)
        {
            // A new buffer for every call, freed in the finally only after its strings have been
            // copied out.
            var buffer = Marshal.AllocHGlobal(size);
            try
            {
                bool ok = EnumServicesStatusEx(scm, SC_ENUM_PROCESS_INFO, SERVICE_WIN32, SERVICE_ACTIVE,
                    buffer, size, out var needed, out var returned, ref resume, null);
                var e = ok ? 0 : Marshal.GetLastPInvokeError();
                // Any error other than ERROR_MORE_DATA abandons the whole list and returns null.
                if (!ok && e != ERROR_MORE_DATA) { error = e; return null; }
                // The stride is the marshalled size of one entry, which matches the native array
                // spacing for this layout.
                var stride = Marshal.SizeOf<EnumServiceStatusProcess>();
                for (var i = 0; i < returned; i++)
                {
                    // Entries are read even when the call returned ERROR_MORE_DATA, because a
                    // partial call still fills the buffer and moves the resume handle forward.
                    var entry = Marshal.PtrToStructure<EnumServiceStatusProcess>(buffer + i * stride);
                    // Entries without a host process id are left out of the map.
                    if (entry.ProcessId == 0) continue;
                    var name = Marshal.PtrToStringUni(entry.ServiceName) ?? "";
                    // A missing display name falls back to the service name.
                    var display = Marshal.PtrToStringUni(entry.DisplayName) ?? name;
                    if (!result.TryGetValue((int)entry.ProcessId, out var list)) result[(int)entry.ProcessId] = list = [];
                    list.Add((name, display));
                }
                if (ok) return result;
                // Growth example: a 64 KB buffer with 150,000 bytes needed becomes max(131,072,
                // 151,024) = 151,024 bytes.
                if (returned == 0) size = Math.Max(size * 2, needed + 1024);
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        // Returns whatever was collected after all 16 calls without a final success.
        return result;
    }

    // -- Cross-process memory reader --------------------------------------------------------------------

    private const long MaxBytesPerProcess = 768L << 20;
    /// <summary>
    /// Largest single read; a buffer never grows beyond this plus the carried overlap.
    /// </summary>
    private const int MaxPiece = 32 << 20;
    /// <summary>
    /// 600 bytes holds a 260-character UTF-16 backward walk (520 bytes) plus its dot and
    /// three-letter extension (8 bytes).
    /// </summary>
    private const int Overlap = 600;

    private const uint PROCESS_QUERY_INFORMATION = 0x0400;
    private const uint PROCESS_VM_READ = 0x0010;
    /// <summary>
    /// Regions with either of these protection bits are skipped entirely.
    /// </summary>
    private const uint PAGE_NOACCESS = 0x01;
    private const uint PAGE_GUARD = 0x100;
    private const uint MEM_COMMIT = 0x1000;
    /// <summary>
    /// Private memory is always eligible; mapped and image regions only when includeImages is set.
    /// </summary>
    private const uint MEM_PRIVATE = 0x20000;
    private const uint MEM_MAPPED = 0x40000;
    private const uint MEM_IMAGE = 0x1000000;

    /// <summary>
    /// Mirrors MEMORY_BASIC_INFORMATION as filled by VirtualQueryEx.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryBasicInformation
    {
        public nint BaseAddress;
        public nint AllocationBase;
        public uint AllocationProtect;
        public ushort PartitionId;
        public nint RegionSize;
        public uint State;
        public uint Protect;
        public uint Type;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nuint VirtualQueryEx(SafeProcessHandle process, nint address, out MemoryBasicInformation info, nuint length);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static unsafe extern bool ReadProcessMemory(SafeProcessHandle process, nint address, byte* buffer, nint size, out nint read);

    /// <summary>
    /// Pins the span and caps the requested size at its length, so a read can never write past the
    /// buffer.
    /// </summary>
    private static unsafe bool ReadProcessMemory(SafeProcessHandle process, nint address, Span<byte> buffer, int size, out nint read)
    {
        fixed (byte* pointer = buffer)
            return ReadProcessMemory(process, address, pointer, Math.Min(size, buffer.Length), out read);
    }

    /// <summary>Receives one piece of read memory: the first <paramref name="length"/> bytes of <paramref name="buffer"/>.</summary>
    internal delegate void RegionHandler(byte[] buffer, int length);

    /// <summary>
    /// Opened false carries the Windows error from the open; BytesRead counts new bytes only, not
    /// the carried overlap.
    /// </summary>
    internal readonly record struct MemoryRead(bool Opened, int Error, long BytesRead, bool TimedOut);

    /// <summary>
    /// Reads the committed private memory of a process (plus mapped and image sections when asked) in bounded
    /// pieces and hands each piece to the callback. Pieces are 32 MB with a 600-byte overlap, with a 768 MB
    /// per-process cap and a wall-clock budget.
    /// </summary>
    internal static MemoryRead ReadMemory(int pid, bool includeImages, TimeSpan budget, CancellationToken ct, RegionHandler onRegion)
    {
        // The first handle asks only for limited query and read rights.
        using var process = NativeMethods.OpenProcess(NativeMethods.PROCESS_QUERY_LIMITED_INFORMATION | PROCESS_VM_READ, false, pid);
        if (process.IsInvalid)
            return new MemoryRead(false, Marshal.GetLastPInvokeError(), 0, false);

        // VirtualQueryEx can refuse a limited handle; then retry with full query rights.
        var source = process;
        SafeProcessHandle? broader = null;
        try
        {
            // The probe at address zero tests whether the limited handle can be queried at all;
            // error 5 is access denied.
            if (VirtualQueryEx(source, nint.Zero, out _, (nuint)Marshal.SizeOf<MemoryBasicInformation>()) == 0
                && Marshal.GetLastPInvokeError() == 5)
            {
                broader = NativeMethods.OpenProcess(PROCESS_QUERY_INFORMATION | PROCESS_VM_READ, false, pid);
                // If the broader open fails, the read reports not opened with that error; the
                // finally disposes nothing else.
                if (broader.IsInvalid) return new MemoryRead(false, Marshal.GetLastPInvokeError(), 0, false);
                source = broader;
            }
            // The budget timer starts after the open, so open time does not count against it.
            var started = Stopwatch.StartNew();
            // One buffer is reused across all regions and grows only when a piece plus the carried
            // overlap exceeds it.
            var buffer = Array.Empty<byte>();
            long total = 0, address = 0;
            var timedOut = false;
            // The walk ends when VirtualQueryEx fails past the last region or when 768 MB have
            // been read.
            while (total < MaxBytesPerProcess && VirtualQueryEx(source, (nint)address, out var info, (nuint)Marshal.SizeOf<MemoryBasicInformation>()) != 0)
            {
                ct.ThrowIfCancellationRequested();
                // Time is checked once per region, so a region already started is read to its end
                // or to the byte cap.
                if (started.Elapsed > budget) { timedOut = true; break; }
                long regionLength = info.RegionSize;
                // A zero or negative region size would keep the address from advancing, so it ends
                // the walk.
                if (regionLength <= 0) break;
                // Readable means committed, with a nonzero protection that has neither no-access
                // nor guard, and of an allowed type.
                var readable = info.State == MEM_COMMIT && (info.Protect & (PAGE_NOACCESS | PAGE_GUARD)) == 0 && info.Protect != 0
                               && (info.Type == MEM_PRIVATE || (includeImages && (info.Type is MEM_MAPPED or MEM_IMAGE)));
                if (readable)
                {
                    long offset = 0;
                    // carried starts at zero in each region, so the overlap joins only pieces of
                    // the same region.
                    var carried = 0;
                    // The last Overlap bytes are carried into the next piece so a string split across two
                    // pieces is still seen.
                    while (offset < regionLength && total < MaxBytesPerProcess)
                    {
                        // A 70 MB region is read as 32, 32 and 6 MB pieces; the second and third
                        // start with the previous piece's last 600 bytes.
                        var size = (int)Math.Min(MaxPiece, regionLength - offset);
                        if (buffer.Length < carried + size) Array.Resize(ref buffer, carried + size);
                        // A failed ReadProcessMemory may still have copied bytes; those are searched too.
                        var ok = ReadProcessMemory(source, (nint)(info.BaseAddress + offset), buffer.AsSpan(carried), size, out var read);
                        // A read that copied nothing ends this region; the walk moves to the next
                        // one.
                        if (read <= 0) break;
                        // The handler sees the carried bytes plus the new bytes, so overlapped
                        // bytes are scanned twice; the handlers collect into sets, which absorbs
                        // the repeats.
                        var length = carried + (int)read;
                        onRegion(buffer, length);
                        // Only new bytes count toward the total and the 768 MB cap.
                        total += read; offset += read;
                        // After a partial failure the copied bytes have already been handed on,
                        // and the rest of the region is skipped.
                        if (!ok) break;
                        carried = Math.Min(Overlap, length);
                        // Moves the last up to 600 bytes to the front of the buffer for the next
                        // piece.
                        buffer.AsSpan(length - carried, carried).CopyTo(buffer);
                    }
                }
                // The next query starts right after this region, whether or not it was read.
                address = info.BaseAddress + regionLength;
            }
            // Opened is true even when nothing could be read; callers check BytesRead for that
            // case.
            return new MemoryRead(true, 0, total, timedOut);
        }
        finally { broader?.Dispose(); }
    }

    /// <summary>
    /// Packs three bytes, lowercased, into one int so an extension can be checked with one set
    /// lookup: "EXE" and "exe" give the same value.
    /// </summary>
    private static int Pack(byte a, byte b, byte c) => (Lower(a) << 16) | (Lower(b) << 8) | Lower(c);

    /// <summary>
    /// Lowercases ASCII letters only; every other byte is returned unchanged.
    /// </summary>
    private static byte Lower(byte b) => b is >= (byte)'A' and <= (byte)'Z' ? (byte)(b + 32) : b;

    // -- String extraction --------------------------------------------------------------------------------

    private static readonly HashSet<int> Extensions = new[] { "exe", "dll", "sys", "asi", "bat", "ps1", "ahk", "lua" }
        .Select(e => Pack((byte)e[0], (byte)e[1], (byte)e[2])).ToHashSet();

    /// <summary>
    /// Only these extensions go on to the disk check in ReportTraces; the other collected types are
    /// only name-matched.
    /// </summary>
    private static readonly HashSet<string> ProgramExtensions =
        new(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".sys" };

    // Bounds the paths and host names collected per process.
    private const int MaxStrings = 200_000;
    /// <summary>
    /// Finds each '.' and checks whether a known three-letter extension follows in ASCII or UTF-16
    /// little-endian form, then hands the match to Take with a character width of 1 or 2. dps, when
    /// given, receives DPS run times.
    /// </summary>
    internal static void ExtractPaths(ReadOnlySpan<byte> data, HashSet<string> paths, Dictionary<string, DateTimeOffset>? dps = null)
    {
        var offset = 0;
        while (offset < data.Length && paths.Count < MaxStrings)
        {
            // Searches for the next dot from the current offset; no further dot ends the scan.
            var dot = data[offset..].IndexOf((byte)'.');
            if (dot < 0) return;
            var position = offset + dot;
            // Advancing one byte past each dot means every dot is tried, including those inside a
            // path already taken.
            offset = position + 1;
            // The UTF-16 check needs zero high bytes after the dot and after each extension
            // letter, and reads the letters from every other byte.
            if (position + 3 < data.Length && Extensions.Contains(Pack(data[position + 1], data[position + 2], data[position + 3])))
                Take(data, position, 1, paths, dps);
            else if (position + 7 < data.Length && data[position + 1] == 0 && data[position + 3] == 0 && data[position + 5] == 0 && data[position + 7] == 0
                     && Extensions.Contains(Pack(data[position + 2], data[position + 4], data[position + 6])))
                Take(data, position, 2, paths, dps);
        }
    }

    /// <summary>
    /// Checks that the extension is not the start of a longer name, walks back over path
    /// characters, cleans the text and stores it, then reads a DPS time when one follows.
    /// </summary>
    private static void Take(ReadOnlySpan<byte> data, int dot, int width, HashSet<string> paths, Dictionary<string, DateTimeOffset>? dps)
    {
        // Dot plus three letters is four characters: an ASCII dot at byte 10 gives 14, a UTF-16
        // dot at 10 gives 18.
        var extensionEnd = dot + 4 * width;
        // A longer extension means this is a longer name: skip the tail of "foo.exe_old" here.
        if (extensionEnd + width <= data.Length && ContinuesName(data, extensionEnd, width)) return;
        // The backward walk starts at the dot and moves one character at a time.
        var start = dot;
        var backward = 0;
        // At most 260 characters are walked back, and the walk stops at the first non-path
        // character or the start of the piece.
        while (start - width >= 0 && backward < 260 && IsPathChar(data, start - width, width))
        {
            start -= width;
            backward++;
        }
        // A dot with no path character before it, such as ".exe" alone, is not a path.
        if (backward < 1) return;
        var text = width == 1 ? Encoding.ASCII.GetString(data[start..extensionEnd]) : Encoding.Unicode.GetString(data[start..extensionEnd]);
        // Clean can reject the text, for example a name of four characters or fewer.
        var path = Clean(text);
        if (path == null) return;
        paths.Add(path);
        // A DPS time is read only when the text contains "!!", a '!' follows the extension, and at
        // least 20 more characters lie inside the piece.
        if (dps == null || !text.Contains("!!") || extensionEnd + width * 20 > data.Length || CharAt(data, extensionEnd, width) != '!') return;
        // The 19 characters after that '!' are decoded; in UTF-16 they span 38 bytes.
        var stamp = ParseDpsTime(width == 1
            ? Encoding.ASCII.GetString(data[(extensionEnd + 1)..(extensionEnd + 20)])
            : Encoding.Unicode.GetString(data[(extensionEnd + 2)..(extensionEnd + 40)]), TimeZoneInfo.Local);
        // For a path seen several times, the newest run time is kept.
        if (stamp is { } when && (!dps.TryGetValue(path, out var previous) || when > previous)) dps[path] = when;
    }

    /// <summary>Parses the local run time that follows a DPS path record ("yyyy/MM/dd:HH:mm:ss") into UTC.</summary>
    internal static DateTimeOffset? ParseDpsTime(string text, TimeZoneInfo zone)
    {
        // Anything not exactly in this format yields null.
        if (!DateTime.TryParseExact(text, "yyyy/MM/dd:HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)) return null;
        // The parsed value is taken as time in the given zone; a time that is invalid there makes
        // ConvertTimeToUtc throw ArgumentException, which yields null.
        try { return new DateTimeOffset(TimeZoneInfo.ConvertTimeToUtc(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone), TimeSpan.Zero); }
        catch (ArgumentException) { return null; }
    }

    /// <summary>
    /// Reads one character as a single byte, or as two bytes in little-endian order.
    /// </summary>
    private static char CharAt(ReadOnlySpan<byte> data, int at, int width) => (char)(width == 1 ? data[at] : data[at] | data[at + 1] << 8);

    // A letter, digit, or the separators that compose names: reaching one of these right after an
    // extension means the real (longer) name is scanned separately.
    private static bool ContinuesName(ReadOnlySpan<byte> data, int at, int width)
    {
        // A letter, digit, '-', '.' or '_' right after the extension means the name goes on, as in
        // "foo.exe_old".
        var c = CharAt(data, at, width);
        return char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_';
    }

    /// <summary>
    /// Decides whether the backward walk in Take may include a character.
    /// </summary>
    private static bool IsPathChar(ReadOnlySpan<byte> data, int at, int width)
    {
        var c = width == 1 ? data[at] : data[at] | data[at + 1] << 8;
        // Characters that Windows forbids in paths end the walk; ':', '\', '/' and spaces pass, so
        // leading words are kept and Clean trims them later.
        if (c is '"' or '*' or '<' or '>' or '?' or '|') return false;
        // UTF-16 characters also pass above the C1 control range 127–159, excluding 0xFFFE and
        // 0xFFFF.
        return width == 1 ? c is >= 32 and < 127 : c is >= 32 and (< 127 or > 159) and not (0xFFFE or 0xFFFF);
    }

    /// <summary>Isolates a path from the surrounding text: a file: URL, a drive, device, volume or UNC path, or
    /// else the bare file name after the last '!' or backslash. Names of four characters or fewer are dropped.</summary>
    internal static string? Clean(string text)
    {
        // A file: URL is kept from "file:" onward with its slashes left as they are.
        var file = text.IndexOf("file:", StringComparison.OrdinalIgnoreCase);
        if (file >= 0) text = text[file..];
        else
        {
            // Forward slashes become backslashes so the markers below match either style.
            text = text.Replace('/', '\\');
            // The last drive marker is used, so text before the final drive letter is dropped.
            var drive = text.LastIndexOf(":\\", StringComparison.Ordinal);
            var device = text.IndexOf(@"\Device\", StringComparison.OrdinalIgnoreCase);
            var volume = text.IndexOf("Volume{", StringComparison.OrdinalIgnoreCase);
            var unc = text.IndexOf(@"\\", StringComparison.Ordinal);
            // Precedence is drive, then \Device\, then Volume{ (prefixed with a backslash), then a
            // UNC path that has a server name before its next backslash.
            if (drive >= 1 && char.IsAsciiLetter(text[drive - 1])) text = text[(drive - 1)..];
            else if (device >= 0) text = text[device..];
            else if (volume >= 0) text = @"\" + text[volume..];
            else if (unc >= 0 && text.IndexOf('\\', unc + 2) > unc + 2) text = text[unc..];
            else
            {
                // With no marker, only the name after the last '!' and then after the last
                // backslash is kept, trimmed: "run!tools\x.exe" gives "x.exe".
                var bang = text.LastIndexOf('!');
                if (bang >= 0) text = text[(bang + 1)..];
                var slash = text.LastIndexOf('\\');
                if (slash >= 0) text = text[(slash + 1)..];
                text = text.Trim();
            }
        }
        // Names of four characters or fewer are dropped, such as ".exe"; "x.exe" has five and is
        // kept.
        return Path.GetFileName(text.Replace('/', '\\')).Length <= 4 ? null : text;
    }

    // -- Host name extraction -----------------------------------------------------------------------------

    /// <summary>Collects dotted host names (ASCII or UTF-16) around every '.' in the data.</summary>
    internal static void ExtractHosts(ReadOnlySpan<byte> data, HashSet<string> hosts)
    {
        // Unlike ExtractPaths, every dot starts a scan in both directions over host name
        // characters.
        var offset = 0;
        while (offset < data.Length && hosts.Count < MaxStrings)
        {
            var dot = data[offset..].IndexOf((byte)'.');
            if (dot < 0) return;
            var position = offset + dot;
            // The byte after the dot picks the width: a zero byte means UTF-16, otherwise ASCII.
            var width = position + 1 < data.Length && data[position + 1] == 0 ? 2 : 1;
            var start = position;
            while (start - width >= 0 && IsHostChar(data, start - width, width)) start -= width;
            // The forward scan starts right after the dot, one character in.
            var end = position + width;
            while (end + width <= data.Length && IsHostChar(data, end, width)) end += width;
            // Jumping to the end of the scanned name keeps its later dots from starting another
            // scan of the same host; the offset always moves at least one byte past the dot.
            offset = Math.Max(end, position + 1);
            // Lengths are in characters; anything under 4 or over 253 is skipped.
            var length = (end - start) / width;
            if (length is < 4 or > 253) continue;
            var text = width == 1 ? Encoding.ASCII.GetString(data[start..end]) : Encoding.Unicode.GetString(data[start..end]);
            if (CleanHost(text) is { } host) hosts.Add(host);
        }
    }

    /// <summary>
    /// In UTF-16 the high byte must be zero, so only the ASCII letters, digits, '-' and '.' count.
    /// </summary>
    private static bool IsHostChar(ReadOnlySpan<byte> data, int at, int width)
    {
        if (width == 2 && data[at + 1] != 0) return false;
        return data[at] is >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z' or >= (byte)'0' and <= (byte)'9'
            or (byte)'-' or (byte)'.';
    }

    /// <summary>Lower-cased host name with a letters-only top-level domain of 2 to 24 characters, or null.</summary>
    internal static string? CleanHost(string text)
    {
        // Leading and trailing dots and hyphens are trimmed before lowercasing: "-Host.Local."
        // becomes "host.local".
        var host = text.Trim('.', '-').ToLowerInvariant();
        var dot = host.LastIndexOf('.');
        // A name with no dot, a dot first, or two dots in a row is rejected.
        if (dot <= 0 || host.Contains("..")) return null;
        var tld = host[(dot + 1)..];
        return tld.Length is >= 2 and <= 24 && tld.All(char.IsAsciiLetter) ? host : null;
    }
}
