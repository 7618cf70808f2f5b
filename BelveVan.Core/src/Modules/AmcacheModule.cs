using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Reads Amcache.hve — Windows records every executable it runs there with its
/// SHA-1, path and timestamps. SHA-1s of deleted programs remain findable.
/// </summary>
public sealed class AmcacheModule : IScanModule
{
    public string Name => "Amcache";
    public string Description => "Reading Amcache program inventory and hashes";
    public bool RequiresElevation => true;

    private static readonly string HivePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.Windows), "appcompat", "Programs", "Amcache.hve");

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        using var hive = OfflineHive.Open(HivePath, out var error);
        if (hive is null)
        {
            run.Partial($"Amcache.hve could not be opened: {error}.");
            return Task.CompletedTask;
        }

        var entries = ReadEntries(hive, run, ct);
        var deleted = new List<AmcacheEntry>();
        foreach (var entry in entries)
        {
            // Every well-formed SHA-1 is recorded before the cutoff filter, so older runs remain
            // available to other modules.
            if (entry.Sha1 is { Length: 40 })
                context.AmcacheRuns.Add(new ObservedRun(entry.Sha1.ToLowerInvariant(), entry.Recorded));

            // Entries without a timestamp are kept; only those dated before the cutoff are
            // skipped.
            if (entry.Recorded is { } recorded && recorded < context.CutoffUtc) continue;

            var meta = new Dictionary<string, string>();
            if (entry.Sha1 is not null) meta["sha1"] = entry.Sha1;
            if (entry.Publisher is { Length: > 0 }) meta["publisher"] = entry.Publisher;
            if (entry.Product is { Length: > 0 }) meta["product"] = entry.Product;
            if (entry.Size is { } size) meta["size"] = size.ToString();
            // Amcache holds compiled cheats the MFT no longer mentions (their file
            // records have been reused). Feed every executable through the same
            // evidence pipeline as the file system scan.
            var verdict = context.MatchArtifact(run, entry.Path, "Amcache", EvidenceKind.Execution,
                entry.Recorded, meta, entry.Sha1);

            // Deleted, unsigned programs that were run from user folders are arguably
            // the most actionable historical lead: a loader that ran and removed itself.
            if (verdict is null && string.IsNullOrEmpty(entry.Publisher)
                && PathUtil.IsUserWritableLocation(entry.Path) && !File.Exists(entry.Path))
            {
                deleted.Add(entry);
            }
        }

        if (deleted.Count > 0)
        {
            // Newest first, then one row per path (keeping its newest record) and at most 40,
            // since path is the dictionary key and duplicates would throw.
            var recent = deleted.OrderByDescending(e => e.Recorded).DistinctBy(e => e.Path).Take(40).ToList();
            run.Report(FindingCategory.HistoricalActivity, Severity.Info, EvidenceKind.Deletion, 10,
                $"Amcache: {deleted.Count} deleted program(s) without a publisher from user folders",
                "Windows recorded these programs (with their SHA-1) in Amcache, but the " +
                "files are gone. Programs from Downloads, Desktop, AppData or Temp with no " +
                "publisher are where loaders usually live; the SHA-1 lets staff look them up " +
                "even after deletion.",
                metadata: recent.ToDictionary(e => e.Path, e => $"{e.Recorded:yyyy-MM-dd HH:mm} · SHA-1 {e.Sha1 ?? "?"}"),
                subject: "amcache:deleted");
        }

        return Task.CompletedTask;
    }

    public sealed record AmcacheEntry(string Path, string? Sha1, string? Publisher, string? Product, long? Size, DateTimeOffset? Recorded);

    /// <summary>
    /// Every program Windows recorded in Amcache (<c>Root\InventoryApplicationFile</c>)
    /// with its path, SHA-1 fingerprint and the timestamp of that record.
    /// </summary>
    public static List<AmcacheEntry> ReadEntries(OfflineHive hive, ModuleRun run, CancellationToken ct)
    {
        // Without elevation the hive cannot be opened; this key exists only in the newer Amcache
        // layout.
        using var root = hive.Root.OpenSubKey(@"Root\InventoryApplicationFile");
        if (root is null)
        {
            run.Partial("Amcache has no InventoryApplicationFile key (older Windows format).");
            return [];
        }

        var entries = new List<AmcacheEntry>();
        foreach (var keyName in root.GetSubKeyNames())
        {
            ct.ThrowIfCancellationRequested();
            run.Examined();
            using var key = root.OpenSubKey(keyName);
            // Entries without a path are skipped because the path is what every later check keys
            // on.
            var path = key?.GetValue("LowerCaseLongPath") as string;
            if (string.IsNullOrEmpty(path)) continue;

            var sha1 = Sha1FromFileId(key!.GetValue("FileId") as string);
            var publisher = key.GetValue("Publisher") as string;
            var product = key.GetValue("ProductName") as string;
            // Size may be stored as a QWORD, DWORD or string depending on the writer; anything
            // else becomes null.
            var size = key.GetValue("Size") is long l ? l : key.GetValue("Size") is int i ? i : key.GetValue("Size") as string is { } s && long.TryParse(s, out var parsed) ? parsed : (long?)null;

            // The key's last write time is the only timestamp used for the record.
            entries.Add(new AmcacheEntry(PathUtil.ExpandKnownFolder(path), sha1, publisher, product, size, OfflineHive.LastWrite(key!)));
        }
        return entries;
    }

    /// <summary>Amcache prefixes the SHA-1 with four zeros: <c>0000&lt;40 hex chars&gt;</c>.</summary>
    public static string? Sha1FromFileId(string? fileId)
    {
        var value = fileId?.Trim();
        // The four-zero prefix is removed only from a 44-character value; a bare 40-character hash
        // passes through unchanged.
        if (value is { Length: 44 } && value.StartsWith("0000", StringComparison.Ordinal))
            value = value[4..];
        // Anything that is not exactly 40 hex digits yields null, so malformed IDs never reach
        // hash matching.
        return value is { Length: 40 } && value.All(Uri.IsHexDigit) ? value.ToLowerInvariant() : null;
    }
}
