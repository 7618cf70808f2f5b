using System.Collections.Concurrent;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Shared;

namespace BelveVan.Core.Scanning;

/// <summary>
/// The state shared while a scan runs: where to look, what matching tools are known,
/// and what has been found so far.
/// </summary>
public sealed class ScanContext
{
    public ScanContext(ScanOptions options, DetectionDatabase database)
    {
        Options = options;
        Database = database;
        // The cutoff is fixed here. Changing LookBack or ClockSkewSeconds afterwards does not move
        // it. With the default 30 days, it is 30 days before the skew-corrected now.
        CutoffUtc = options.NowUtc - options.LookBack;
    }

    public ScanOptions Options { get; }
    public DetectionDatabase Database { get; }

    /// The earliest moment that counts as recent for this scan.
    public DateTimeOffset CutoffUtc { get; }

    public SystemInfo System { get; } = new();
    public GameInstallInfo Game { get; } = new();
    public bool IsElevated { get; set; }

    public ConcurrentBag<Finding> Findings { get; } = [];
    public ConcurrentBag<ExecutionRecord> Executions { get; } = [];
    public ConcurrentBag<ObservedRun> AmcacheRuns { get; } = [];
    public ConcurrentBag<string> KnownNameFiles { get; } = [];
    public List<string> Warnings { get; } = [];

    /// <summary>
    /// Timeline events, keyed by label, with the time each happened.
    /// </summary>
    public ConcurrentDictionary<string, DateTimeOffset> TimelineEvents { get; } = [];

    public void AddTimeline(string label, DateTimeOffset? time)
    {
        // A null time drops the event. A repeated label overwrites the earlier time.
        if (time is not null)
            TimelineEvents[label] = time.Value;
    }

    /// <summary>The FiveM client's data folder, when FiveM is installed.</summary>
    public string? FiveMAppPath => Game.FiveMPath is { } p
        ? Path.Combine(p, GameProfile.FiveM.ClientDataFolder)
        : null;

    /// <summary>Builds a finding for a file artifact, enriched from the on-disk state and known tools.</summary>
    public Finding? MatchArtifact(
        ModuleRun run, string path, string source, EvidenceKind kind,
        DateTimeOffset? timestamp, Dictionary<string, string>? metadata = null,
        string? sha1 = null, string? knownSha256 = null,
        bool hashFile = true)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // A relative path is never checked on disk, so it counts as missing and its fileExists is
        // "unknown".
        var isLocalPath = Path.IsPathFullyQualified(path);
        // Never touch a UNC path: opening it authenticates to the remote host.
        var unc = isLocalPath && PathUtil.IsNetworkPath(path);
        var exists = isLocalPath && !unc && File.Exists(path);

        // Matches are tried in order: name, then SHA-1, then the recorded SHA-256, then the live
        // SHA-256. Each later match replaces an earlier one.
        IndicatorMatch? match = Database.MatchName(path);
        if (Database.MatchSha1(sha1) is { } bySha1)
            match = new IndicatorMatch(bySha1, "SHA-1", sha1);

        // A fingerprint recorded with the artifact is used only when the file is gone;
        // a file still on disk is hashed instead.
        var sha = exists ? null : knownSha256;
        if (sha is not null && Database.MatchHash(sha) is { } byHash)
            match = new IndicatorMatch(byHash, "SHA-256", sha);

        if (exists && hashFile)
        {
            // The live hash replaces any recorded one even when nothing matches, so the finding
            // carries the on-disk hash.
            sha = FileHasher.Sha256(path);
            if (Database.MatchHash(sha) is { } recognized)
                match = new IndicatorMatch(recognized, "SHA-256", sha);
            else if (match is null)
            {
                // No match yet: inspect the file's version resources.
                var info = PeInspector.VersionInfo(path);
                // Version resources are read only when neither the name nor any hash matched.
                if (info is not null)
                    match = Database.MatchProduct(info.ProductName, info.OriginalFilename,
                                                  info.FileDescription, info.InternalName);
            }
        }

        if (match is null)
        {
            return null;
        }

        // A fingerprint that fits is stronger evidence than a name that fits.
        var indicator = match.Indicator;
        var wasHashed = match.MatchedOn is "SHA-256" or "SHA-1";
        // Indicator confidence 70 matched by hash becomes 90, and an Execution kind adds 10 to make
        // 100. Confidence 95 Execution becomes 105, which the clamp below caps at 100.
        var confidence = wasHashed ? Math.Max(90, indicator.Confidence) : indicator.Confidence;
        if (kind == EvidenceKind.Execution) confidence += 10;

        var details = metadata is null
            ? new Dictionary<string, string>()
            : new Dictionary<string, string>(metadata);
        details["source"] = source;
        details["matchedOn"] = match.MatchedOn;
        details["indicatorType"] = indicator.Type;
        // "no" is used only for a local, non-UNC path that is absent. Relative and UNC paths give
        // "unknown".
        details["fileExists"] = exists ? "yes" : (isLocalPath && !unc) ? "no" : "unknown";
        if (indicator.Notes is not null)
            details["indicatorNotes"] = indicator.Notes;

        // Where the file came from, as recorded in its zone identifier.
        if (exists)
        {
            // Zone identifier entries are written last, so one with the same key as an earlier
            // entry replaces it.
            var mark = ZoneIdentifier.Read(path);
            if (mark is not null)
                foreach (var (key, value) in mark)
                    details[key] = value;
        }

        var reason = match.Describe();
        if (kind == EvidenceKind.Execution)
            reason += $" {source} records that this program was executed.";
        if (!exists && isLocalPath && !unc && kind == EvidenceKind.Execution)
            reason += " The file no longer exists at the recorded path.";

        // Any hash match is reported as Critical regardless of the indicator's own severity.
        return run.Report(new Finding
        {
            Category = FindingCategory.KnownCheatArtifact,
            Severity = wasHashed ? Severity.Critical : indicator.Severity,
            Kind = kind,
            Confidence = Math.Clamp(confidence, 0, 100),
            Title = $"{indicator.Name} trace in {source}",
            Reason = reason,
            ArtifactPath = path,
            Sha256 = sha,
            IndicatorId = indicator.Id,
            Timestamp = timestamp,
            Subject = PathUtil.FileNameKey(path),
            Metadata = details,
        });
    }
}
