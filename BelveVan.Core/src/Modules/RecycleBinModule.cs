using System.IO;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Deleted files leave a record behind until someone empties the bin. If a program
/// was deleted minutes before the scan, that is worth showing — cheaters do this.
/// </summary>
public sealed class RecycleBinModule : IScanModule
{
    public string Name => "RecycleBin";
    public string Description => "Recovering deleted file records from the Recycle Bin";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var recent = new List<(string Path, DateTimeOffset? Deleted)>();
        DateTimeOffset? newest = null;

        // Only fixed drives are read here, unlike the file pass, which also covers removable ones.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType == DriveType.Fixed))
        {
            var bin = Path.Combine(drive.RootDirectory.FullName, "$Recycle.Bin");
            IEnumerable<string> infoFiles;
            try
            {
                // Depth 2 reaches the per-user SID folders under the bin; AttributesToSkip None is
                // required because the bin's files are hidden and system.
                infoFiles = Directory.EnumerateFiles(bin, "$I*", new EnumerationOptions
                {
                    RecurseSubdirectories = true, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None, MaxRecursionDepth = 2,
                }).ToList();
            }
            catch { continue; }

            foreach (var path in infoFiles)
            {
                ct.ThrowIfCancellationRequested();
                run.Examined();
                if (!RecycleBinParser.TryParse(path, out var original, out var deleted, out var size)) continue;

                var metadata = new Dictionary<string, string>
                {
                    ["recycleFile"] = path,
                    ["originalSize"] = size.ToString(),
                    ["contentStillInBin"] = File.Exists(path.Replace("\\$I", "\\$R")) ? "yes" : "no",
                };

                if (deleted is { } stamp && (newest is null || stamp > newest))
                    newest = stamp;

                // A deleted file with a database match is reported by the match itself.
                // Program-like deletions that match nothing are collected into one
                // summary, so a deep scan's worth of game-install churn cannot flood the report.
                if (context.MatchArtifact(run, original, "Recycle Bin", EvidenceKind.Deletion, deleted, metadata) is null
                    && TimelineModule.IsProgramLike(original)
                    && deleted is { } deletedAt && deletedAt > context.CutoffUtc)
                {
                    recent.Add((original, deleted));
                }
            }
        }

        // The newest deletion time counts every parsed record, including old and non-program
        // files.
        context.AddTimeline("Last file moved to the Recycle Bin", newest);

        if (recent.Count == 0) return Task.CompletedTask;
        recent = recent.OrderByDescending(d => d.Deleted).ToList();

        // Every deleted name that looks program-like is listed so staff can compare
        // the deletion times with the session.
        run.Report(FindingCategory.HistoricalActivity, Severity.Info, EvidenceKind.Deletion, 10,
            $"Recycle Bin: {recent.Count} deleted program(s), archive(s) or script(s)",
            "Programs, archives and scripts deleted during the look-back window, newest first (documents and photos are not listed). Compare deletion times with the reported session.",
            path: recent[0].Path, timestamp: recent[0].Deleted,
            metadata: TimelineModule.NumberedList(recent.Take(40).Select(d => (d.Path, d.Deleted))));

        // The clock time is the evidence that matters here — when the user deleted it.
        var lastDay = recent.Where(d => d.Deleted > DateTimeOffset.UtcNow.AddHours(-24)).ToList();
        if (lastDay.Count > 0)
        {
            run.Report(FindingCategory.AntiForensics, Severity.Low, EvidenceKind.Deletion, 25,
                $"{lastDay.Count} program(s) or archive(s) deleted in the 24 hours before the scan",
                "Deleting tools shortly before a PC check is a common way to hide them. Staff should look at the names and times.",
                path: lastDay[0].Path, timestamp: lastDay[0].Deleted,
                metadata: TimelineModule.NumberedList(lastDay.Take(20).Select(d => (d.Path, d.Deleted))));
        }
        return Task.CompletedTask;
    }
}

/// <summary>
/// Recycle Bin $I files hold the original path and deletion time ("$I" + 5 random chars).
/// </summary>
public static class RecycleBinParser
{
    public static bool TryParse(string path, out string originalPath, out DateTimeOffset? deleted, out long size)
    {
        originalPath = "";
        deleted = null;
        size = 0;
        try { return TryParse(File.ReadAllBytes(path), out originalPath, out deleted, out size); }
        catch { return false; }
    }

    public static bool TryParse(byte[] data, out string originalPath, out DateTimeOffset? deleted, out long size)
    {
        originalPath = "";
        deleted = null;
        size = 0;
        // Shorter than the 24-byte header of version, size and deletion time means no record can
        // be read.
        if (data.Length < 24) return false;

        var version = BitConverter.ToInt64(data, 0);
        size = BitConverter.ToInt64(data, 8);
        deleted = TimeUtil.FromFileTime(data.AsSpan(16, 8));

        // Version 1 holds a fixed 260-character UTF-16 path, cut at the first null.
        if (version == 1 && data.Length >= 24 + 260 * 2)
        {
            originalPath = System.Text.Encoding.Unicode.GetString(data, 24, 260 * 2).Split('\0')[0];
        }
        else if (version == 2 && data.Length >= 28)
        {
            // Version 2 stores the path length in characters at offset 24; it is clamped to the
            // bytes present, so a truncated file yields a shorter path instead of throwing.
            var len = Math.Min(BitConverter.ToInt32(data, 24) * 2, data.Length - 28);
            originalPath = System.Text.Encoding.Unicode.GetString(data, 28, len).TrimEnd('\0');
        }
        else
        {
            return false;
        }

        // A record whose path decodes empty counts as a parse failure.
        return originalPath.Length > 0;
    }
}
