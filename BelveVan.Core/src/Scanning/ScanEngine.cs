/*
 * Runs one scan end to end. It loads the detection database and builds a ScanContext. It runs each
 * enabled module in list order, then merges module findings with correlated ones, scores them and
 * attaches integrity data before optional path redaction. Modules share state through the context,
 * which RunAsync reads after the loop for findings, warnings, Amcache runs and system and game
 * details. FileHasher is static and is reset at the start of each run, so overlapping scans in one
 * process would share it.
 */
using System.Reflection;
using BelveVan.Core.Analysis;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Reporting;
using BelveVan.Shared;

namespace BelveVan.Core.Scanning;

/// <summary>
/// Runs the scan: elevation check, detection database, module pipeline, correlation,
/// risk scoring and integrity info.
/// </summary>
public sealed class ScanEngine
{
    /// <summary>
    /// Fixed at construction; each run filters it by options.DisabledModules without changing it.
    /// </summary>
    private readonly IReadOnlyList<IScanModule> _modules;

    /// <summary>The scanner's version, without build metadata.</summary>
    public static string ScannerVersion =>
        Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion.Split('+')[0] ?? "1.0.0";

    /// <summary>
    /// Returns new instances on every call, and this order is the order modules run and appear in
    /// the report.
    /// </summary>
    public static IReadOnlyList<IScanModule> DefaultModules() =>
    [
        new Core.Modules.SystemInfoModule(),
        new Core.Modules.GameLocatorModule(),
        new Core.Modules.PrefetchModule(),
        new Core.Modules.BamModule(),
        new Core.Modules.UserAssistModule(),
        new Core.Modules.AppCompatModule(),
        new Core.Modules.ShimcacheModule(),
        new Core.Modules.AmcacheModule(),
        new Core.Modules.SrumModule(),
        new Core.Modules.ProcessModule(),
        new Core.Modules.DriverModule(),
        new Core.Modules.GameIntegrityModule(),
        new Core.Modules.FileSystemModule(),
        new Core.Modules.ImpersonationModule(),
        new Core.Modules.RecycleBinModule(),
        new Core.Modules.UsnJournalModule(),
        new Core.Modules.ShadowCopyModule(),
        new Core.Modules.EventLogModule(),
        new Core.Modules.PersistenceModule(),
        new Core.Modules.HardwareModule(),
        new Core.Modules.MacroModule(),
        new Core.Modules.HardwareIdModule(),
        new Core.Modules.AccountsModule(),
        new Core.Modules.CitizenFxLogModule(),
        new Core.Modules.RecentFilesModule(),
        new Core.Modules.JumpListModule(),
        new Core.Modules.ShellBagsModule(),
        new Core.Modules.ExplorerHistoryModule(),
        new Core.Modules.ArchiveModule(),
        new Core.Modules.BrowserHistoryModule(),
        new Core.Modules.DnsCacheModule(),
        new Core.Modules.PowerShellHistoryModule(),
        new Core.Modules.UsbHistoryModule(),
        new Core.Modules.AlternateStreamsModule(),
        new Core.Modules.MemoryStringsModule(),
        new Core.Modules.ProcessAccessModule(),
        new Core.Modules.TimelineModule(),
        new Core.Modules.SystemConfigModule(),
        new Core.Modules.SecurityStateModule(),
    ];

    public ScanEngine(IReadOnlyList<IScanModule>? modules = null)
    {
        // Only null falls back to the defaults; an empty list is kept and gives a scan with no
        // module results.
        _modules = modules ?? DefaultModules();
    }

    public IReadOnlyList<IScanModule> Modules => _modules;

    /// <summary>
    /// Run all enabled modules in order. Any exception inside a module is caught and recorded in
    /// the report rather than aborting the scan.
    /// </summary>
    public async Task<ScanReport> RunAsync(ScanOptions options, IProgress<ScanProgress>? progress = null, string? scanId = null, CancellationToken cancellationToken = default)
    {
        // The detection database may come from the server, or be bundled with the scan.
        var database = options.Definitions is not null
            ? DetectionDatabase.FromBytes(options.Definitions, options.DefinitionsSignature, "server")
            : DetectionDatabase.Load(options.DefinitionsPath);
        // The returned count only feeds the definitions version text below, where zero adds
        // nothing.
        var custom = database.AddCustomSignatures(options.CustomSignatures);

        // Cleared before any module hashes, so state from an earlier scan in this process, such as
        // the hashing limit checked near the end, does not carry over.
        FileHasher.Reset();
        // Elevation is read once and reused for every module's RequiresElevation check and for the
        // integrity block.
        var context = new ScanContext(options, database) { IsElevated = IsElevated() };
        var report = new ScanReport
        {
            ScanId = scanId,
            StartedAt = DateTimeOffset.UtcNow,
        };

        if (!context.IsElevated)
        {
            context.Warnings.Add("Scanner is not running as administrator; several artifacts could not be read.");
        }
        if (!database.SignatureValid)
        {
            context.Warnings.Add($"Detection definitions ({database.Source}) are not signed by GarreRo or the signature is invalid.");
        }
        // The count covers every skipped rule, but only the first five are named.
        if (database.YaraSkipped.Count > 0)
        {
            context.Warnings.Add(
                $"{database.YaraSkipped.Count} YARA rule(s) in the definitions use features this scanner doesn't support and were skipped: " +
                string.Join("; ", database.YaraSkipped.Take(5)));
        }
        // Only skew beyond ten minutes either way is reported; for example -7200 reads "2 hours
        // behind", while 600 is silent.
        if (options.ClockSkewSeconds is { } skew && Math.Abs(skew) > 600)
        {
            context.Warnings.Add($"The PC clock is {FormatSkew(skew)} {(skew > 0 ? "ahead of" : "behind")} the server clock. " +
                "Times in this report come from the PC clock, so compare them with care; a wrong clock is often just a dead CMOS battery or a wrong time zone, but it can also hide when something ran.");
        }

        // Taken before the modules run so the second pass after the scan only adds anomalies that
        // appeared meanwhile.
        var selfChecks = SelfChecks.Run();
        // Names in DisabledModules that match no module are ignored.
        var enabled = _modules.Where(m => !options.DisabledModules.Contains(m.Name)).ToList();
        try
        {
            for (var i = 0; i < enabled.Count; i++)
            {
                var module = enabled[i];
                // Checked between modules; the exception leaves RunAsync, so a cancelled scan
                // returns no report.
                cancellationToken.ThrowIfCancellationRequested();
                // Index is zero-based and Total counts only enabled modules; the correlation step
                // later reports Total + 1.
                progress?.Report(new ScanProgress { Module = module.Name, Description = module.Description, Index = i, Total = enabled.Count });
                // Each module is awaited before the next starts, so modules never run concurrently
                // against the shared context.
                report.Modules.Add(await RunModuleAsync(module, context, cancellationToken).ConfigureAwait(false));
            }
        }
        finally
        {
            // Runs however the loop exits, including cancellation, so temporary files handled by
            // ForensicUtil are cleaned up.
            ForensicUtil.CleanupTemp();
        }
        // Disabled modules come after the run results with a Skipped status, which also makes
        // Completed false in the integrity block.
        foreach (var disabled in _modules.Where(m => options.DisabledModules.Contains(m.Name)))
        {
            report.Modules.Add(new ModuleResult { Module = disabled.Name, Status = ModuleStatus.Skipped, Message = "Disabled by scan options." });
        }

        // Correlate groups of weak traces into named, higher-confidence findings.
        progress?.Report(new ScanProgress { Module = "Correlation", Description = "Correlating evidence", Index = enabled.Count, Total = enabled.Count + 1 });
        // A copy of the module findings; correlated findings are appended to this list, not to the
        // context.
        var findings = context.Findings.ToList();
        // Runs before Correlate, which receives the same context.
        SessionBuilder.Build(context);
        findings.AddRange(CorrelationEngine.Correlate(findings, context));
        // Each key is descending, so among equal severities the more confident finding comes
        // first, then the newer one.
        report.Findings = findings
            .OrderByDescending(f => f.Severity)
            .ThenByDescending(f => f.Confidence)
            .ThenByDescending(f => f.Timestamp)
            .ToList();
        report.Summary = RiskScorer.Summarize(report.Findings);
        // Hashes and runs are filled only when UploadHashes is set; otherwise they keep their
        // ScanReport defaults.
        if (options.UploadHashes)
        {
            report.ObservedHashes = FileHasher.ProgramHashes(ScanReport.MaxObservedHashes);
            // Keeps the latest record per SHA-1, then the newest MaxObservedRuns of those; three
            // records of one hash collapse to the most recent.
            report.ObservedRuns = context.AmcacheRuns
                .GroupBy(r => r.Sha1)
                .Select(g => g.OrderByDescending(r => r.Recorded).First())
                .OrderByDescending(r => r.Recorded)
                .Take(ScanReport.MaxObservedRuns)
                .ToList();
        }
        report.System = context.System;
        report.GameInstall = context.Game;
        report.Game = GameProfile.FiveM.Id;
        // Checked after every module, because the hashing happens inside them.
        if (FileHasher.BudgetExhausted)
        {
            context.Warnings.Add("The scan's hashing limit was reached; files after that point were checked by name and signature only.");
        }
        // Stamped before the second self-check pass and the integrity work, so these are not in
        // the scan's time span.
        report.FinishedAt = DateTimeOffset.UtcNow;

        // Re-run after the scan: a debugger that attached half way or a DLL injected while it ran
        // are things the start of the scan can't see.
        foreach (var warning in SelfChecks.Run())
        {
            // A warning already raised at the start is not repeated, so an anomaly present
            // throughout appears once.
            if (!selfChecks.Contains(warning))
            {
                selfChecks.Add(warning);
            }
        }
        context.Warnings.AddRange(selfChecks);

        // Completed is false if any module was Skipped or Failed, including modules skipped for
        // lack of elevation; Partial counts as completed. Both scanner hash and signature are null
        // when the process path is unknown.
        report.Integrity = new ScanIntegrityInfo
        {
            ScannerVersion = ScannerVersion,
            DefinitionsVersion = database.Definitions.Version + (custom > 0 ? $" + {custom} community hashes" : ""),
            DefinitionsSha256 = database.Sha256,
            DefinitionsSignatureValid = database.SignatureValid,
            ScannerSha256 = Environment.ProcessPath is { } exe ? FileHasher.Sha256(exe) : null,
            Elevated = context.IsElevated,
            Completed = report.Modules.All(m => m.Status is not (ModuleStatus.Skipped or ModuleStatus.Failed)),
            ScanType = options.ScanType,
            PathsRedacted = options.RedactPaths,
            // The authenticode signature of the scanner, so the platform can tell whether the copy
            // that ran is the one that was delivered.
            ScannerSignature = Environment.ProcessPath is { } exePath
                ? SignatureVerifier.Verify(exePath).State.ToString()
                : null,
            Warnings = context.Warnings,
            // The server keys its nonce store on this, so a report can only be credited to the
            // scan that actually went out to that PC.
            Nonce = options.Nonce,
            ClockSkewSeconds = options.ClockSkewSeconds,
            // In the signed envelope, so the platform can tell a "no findings" caused by a compromised
            // scanner from a genuinely clean PC.
            SelfChecks = selfChecks,
        };

        // Last thing the core does with file names: the server must not get personal folder names.
        if (options.RedactPaths)
        {
            // Applied to the finished report, after every field that can hold a path has been set.
            PathRedactor.Apply(report);
        }

        // Index 1 of Total 1 so a progress display reads full.
        progress?.Report(new ScanProgress { Module = "Done", Description = "Scan complete", Index = 1, Total = 1 });
        return report;
    }

    /// <summary>
    /// Elevation-gated modules are skipped without running. Exceptions other than cancellation
    /// become Failed, with a note of the form "IOException: message". Timing and counters come from
    /// the ModuleRun either way.
    /// </summary>
    private static async Task<ModuleResult> RunModuleAsync(IScanModule module, ScanContext context, CancellationToken ct)
    {
        var result = new ModuleResult { Module = module.Name };
        if (module.RequiresElevation && !context.IsElevated)
        {
            result.Status = ModuleStatus.Skipped;
            result.Message = "Requires administrator privileges.";
            return result;
        }

        // Collects this module's notes, item and finding counts and partial flag.
        var run = new ModuleRun(context, module.Name);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The module runs on a pool thread; if the token is already cancelled the task does
            // not start.
            await Task.Run(() => module.RunAsync(context, run, ct), ct).ConfigureAwait(false);
            result.Status = run.IsPartial ? ModuleStatus.Partial : ModuleStatus.Completed;
        }
        catch (OperationCanceledException)
        {
            // Rethrown so cancellation stops the whole scan instead of being recorded as one
            // failed module.
            throw;
        }
        catch (Exception ex)
        {
            result.Status = ModuleStatus.Failed;
            run.Note(ex.GetType().Name + ": " + ex.Message);
        }
        // Failed runs are timed too; skipped ones returned earlier with no duration.
        sw.Stop();
        result.DurationMs = sw.ElapsedMilliseconds;
        result.ItemsExamined = run.ItemsExamined;
        result.FindingCount = run.FindingCount;
        // At most ten notes joined with " | "; with no notes Message keeps its earlier value.
        result.Message = run.Notes.Count == 0 ? result.Message : string.Join(" | ", run.Notes.Take(10));
        return result;
    }

    /// <summary>
    /// The sign is dropped; the caller words the direction. 172800 s or more gives whole days, 5400
    /// s or more hours with one decimal (9000 s gives "2.5 hours"), and anything shorter gives
    /// minutes (601 s gives "10 minutes").
    /// </summary>
    private static string FormatSkew(int seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Abs(seconds));
        return span.TotalHours >= 48 ? $"{span.TotalDays:0} days"
            : span.TotalMinutes >= 90 ? $"{span.TotalHours:0.#} hours"
            : $"{span.TotalMinutes:0} minutes";
    }

    /// <summary>
    /// Returns false off Windows; on Windows, true when the current identity is in the built-in
    /// Administrators role.
    /// </summary>
    public static bool IsElevated()
    {
        // WindowsIdentity exists only on Windows.
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = System.Security.Principal.WindowsIdentity.GetCurrent();
        var principal = new System.Security.Principal.WindowsPrincipal(identity);
        return principal.IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator);
    }
}
