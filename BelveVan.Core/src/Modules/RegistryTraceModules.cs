/*
 * Reads several Windows execution traces kept in the registry, plus the PCA text log, and feeds
 * each recorded program path into the shared ScanContext. BAM, UserAssist and the PCA log add
 * ExecutionRecord entries to context.Executions, but call MatchArtifact only for records not older
 * than context.CutoffUtc. The Compatibility Assistant store adds untimed records and matches them
 * all, while MuiCache and Shimcache only call MatchArtifact. Each module counts what it examines
 * on its ModuleRun and reports absent or unreadable sources through Note, Partial or a finding.
 * ShimcacheParser walks the raw AppCompatCache blob entry by entry and yields normalised paths
 * with their stamps.
 */
using System.Text;
using Microsoft.Win32;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Background Activity Moderator. One of the cleanest records of executables left on the machine:
/// a device path value whose data is the filetime of the last run.
/// </summary>
public sealed class BamModule : IScanModule
{
    // The keys are restricted to SYSTEM and Administrators, so reading them needs elevation.
    private static readonly string[] Roots =
    [
        @"SYSTEM\CurrentControlSet\Services\bam\State\UserSettings",
        @"SYSTEM\CurrentControlSet\Services\bam\UserSettings",
        @"SYSTEM\CurrentControlSet\Services\dam\State\UserSettings",
    ];

    public string Name => "BAM";
    public string Description => "Reading Background Activity Moderator execution times";
    public bool RequiresElevation => true;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        bool anyRoot = false;

        // Every root that exists is read in turn, and anyRoot records whether at least one of them
        // opened.
        foreach (string root in Roots)
        {
            using var key = Reg.Open(RegistryHive.LocalMachine, root);
            if (key is null)
                continue;
            anyRoot = true;

            // Each subkey name is kept as a SID in the match metadata; subkeys that fail to open
            // are skipped.
            foreach (string sid in key.GetSubKeyNames())
            {
                using var sidKey = key.OpenSubKey(sid);
                if (sidKey is null)
                    continue;

                foreach (string valueName in sidKey.GetValueNames())
                {
                    ct.ThrowIfCancellationRequested();
                    // Only values whose names start with \Device\ are taken as executables. Other
                    // values are skipped before they are counted as examined.
                    if (!valueName.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase))
                        continue;

                    run.Examined();
                    // Data that is not a byte array leaves lastRun null. Such a record is still
                    // added and still matched, since the cutoff test below skips only known, older
                    // times.
                    var lastRun = sidKey.GetValue(valueName) is byte[] raw ? TimeUtil.FromFileTime(raw) : null;
                    string path = PathUtil.NormalizeDevicePath(valueName);

                    context.Executions.Add(new ExecutionRecord(path, lastRun, "BAM"));

                    // Records older than the cutoff stay in Executions but are not matched as
                    // artifacts.
                    if (lastRun is { } t && t < context.CutoffUtc)
                        continue;

                    // The metadata holds the SID and the full key path, formed as HKLM\ plus the
                    // root plus \ plus the SID.
                    context.MatchArtifact(run, path, "BAM", EvidenceKind.Execution, lastRun,
                        new Dictionary<string, string>
                        {
                            ["sid"] = sid,
                            ["registryKey"] = @"HKLM\" + root + "\\" + sid,
                        });
                }
            }
        }

        // Noted only when none of the three roots opened.
        if (!anyRoot)
            run.Note("BAM key not present (older Windows build or service disabled).");
        return Task.CompletedTask;
    }
}

/// <summary>
/// UserAssist — ROT13 encoded program launch counts and focus times per user. Survives deletion of the
/// program and, unlike most traces, records how often something was used rather than just once.
/// </summary>
public sealed class UserAssistModule : IScanModule
{
    private const string Root = @"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist";

    public string Name => "UserAssist";
    public string Description => "Decoding UserAssist program launch history";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // Read from the current user's hive only, so it reflects the account the scanner runs as.
        using var root = Reg.Open(RegistryHive.CurrentUser, Root);
        if (root is null)
        {
            run.Note("UserAssist key not found.");
            return Task.CompletedTask;
        }

        int total = 0;
        // Each GUID subkey keeps its entries under a Count subkey; GUIDs without one are skipped.
        foreach (string guid in root.GetSubKeyNames())
        {
            using var sub = root.OpenSubKey(guid + @"\Count");
            if (sub is null)
                continue;

            foreach (string valueName in sub.GetValueNames())
            {
                ct.ThrowIfCancellationRequested();
                run.Examined();
                // total counts every value name, including ones dropped below for short data or no
                // activity, and it feeds the near-empty check at the end.
                total++;

                // Value names are ROT13-encoded, and the decoded text is passed through
                // ExpandKnownFolder before it is used as a path.
                string decoded = Rot13.Decode(valueName);
                string path = PathUtil.ExpandKnownFolder(decoded);

                // Data shorter than 68 bytes is skipped, which keeps the reads at offsets 4, 12
                // and 60 through 67 inside the array.
                if (sub.GetValue(valueName) is not byte[] data || data.Length < 68)
                    continue;

                // The run count is the 32-bit integer at offset 4, and the last run is the 8-byte
                // filetime at offset 60. The integer at offset 12 is used only as focus-time
                // metadata.
                int runCount = BitConverter.ToInt32(data, 4);
                var lastRun = TimeUtil.FromFileTime(data.AsSpan(60, 8));

                // An entry with no runs and no last-run time is dropped without a record.
                if (runCount <= 0 && lastRun is null)
                    continue;

                context.Executions.Add(new ExecutionRecord(path, lastRun, "UserAssist", runCount));

                if (lastRun is { } t && t < context.CutoffUtc)
                    continue;

                context.MatchArtifact(run, path, "UserAssist", EvidenceKind.Execution, lastRun,
                    new Dictionary<string, string>
                    {
                        ["runCount"] = runCount.ToString(),
                        ["focusTimeMs"] = BitConverter.ToInt32(data, 12).ToString(),
                        ["guid"] = guid,
                    });
            }
        }

        // Fewer than 5 values across all GUIDs gives an Info tampering finding with confidence 25.
        // A missing root returns earlier, without this finding.
        if (total < 5)
        {
            run.Report(FindingCategory.AntiForensics, Severity.Info, EvidenceKind.Tampering, 25,
                "UserAssist history is nearly empty",
                $"Only {total} UserAssist entries exist for this user. They are populated by normal Explorer use; an empty list suggests it was cleared or tracking was turned off.");
        }

        return Task.CompletedTask;
    }
}

/// <summary>
/// Program Compatibility Assistant (Windows 11), MuiCache and the compatibility troubleshooting store.
/// Each keeps a path plus a presented name, so a renamed or deleted executable leaves a readable trace.
/// </summary>
public sealed class AppCompatModule : IScanModule
{
    public string Name => "AppCompat";
    public string Description => "Reading PCA, Compatibility Assistant and MuiCache records";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        const string CaStore = @"Software\Microsoft\Windows NT\CurrentVersion\AppCompatFlags\Compatibility Assistant\Store";
        // Each store value name is taken as the path. No time is read, so these records carry null
        // and are never filtered by the cutoff.
        using (var ca = Reg.Open(RegistryHive.CurrentUser, CaStore))
        {
            if (ca is not null)
            {
                foreach (string valueName in ca.GetValueNames())
                {
                    run.Examined();
                    context.Executions.Add(new ExecutionRecord(valueName, null, "Compatibility Assistant"));
                    context.MatchArtifact(run, valueName, "Compatibility Assistant Store",
                        EvidenceKind.Execution, null);
                }
            }
        }

        // MuiCache entries come in FriendlyAppName / ApplicationCompany pairs keyed by the path once.
        const string MuiKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\MuiCache";
        using (var mui = Reg.Open(RegistryHive.CurrentUser, MuiKey))
        {
            if (mui is not null)
            {
                foreach (string valueName in mui.GetValueNames())
                {
                    run.Examined();
                    // Only FriendlyAppName values are read: the ApplicationCompany value beside each
                    // names the same path again and holds the company, not the description. A split
                    // at position 0 means there is no path before the suffix, so the value is skipped.
                    int split = valueName.LastIndexOf(".FriendlyAppName", StringComparison.OrdinalIgnoreCase);
                    if (split <= 0)
                        continue;

                    // Example: "C:\Tools\app.exe.FriendlyAppName" gives "C:\Tools\app.exe".
                    // LastIndexOf splits at the final occurrence of the suffix.
                    string path = valueName[..split];
                    string? friendly = mui.GetValue(valueName)?.ToString();
                    // The friendly name is attached as metadata only when the value has data; the
                    // product lookup runs only when MatchArtifact returns null.
                    if (context.MatchArtifact(run, path, "MuiCache", EvidenceKind.Execution, null,
                        friendly is null ? null : new()
                        {
                            ["friendlyName"] = friendly,
                        }) is null)
                    {
                        // MuiCache keeps a product's *name* after the file is gone, so the recorded
                        // description is matched against known products.
                        var match = context.Database.MatchProduct(new[] { friendly });
                        if (match is not null)
                        {
                            // The finding takes its severity and confidence from the matched
                            // indicator, and its Subject is the file-name key of the MuiCache
                            // path.
                            run.Report(new Finding
                            {
                                Category = FindingCategory.KnownCheatArtifact,
                                Severity = match.Indicator.Severity,
                                Kind = EvidenceKind.Execution,
                                Confidence = match.Indicator.Confidence,
                                Title = match.Indicator.Name + " trace in MuiCache",
                                Reason = $"The program description \"{friendly}\" recorded in MuiCache matches indicator {match.Indicator.Id}. The file was renamed or deleted, but Windows kept its description.",
                                ArtifactPath = path,
                                IndicatorId = match.Indicator.Id,
                                Subject = PathUtil.FileNameKey(path),
                                Metadata = new() { ["friendlyName"] = friendly, ["source"] = "MuiCache" },
                            });
                        }
                    }
                }
            }
        }

        // Unlike the other sources in this module, the PCA launch log is a text file under the
        // Windows folder, not a registry value.
        string pcaPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows),
            @"appcompat\pca\PcaAppLaunchDic.txt");

        if (File.Exists(pcaPath))
        {
            try
            {
                // Share everything: Windows keeps writing the file, so it is never locked here.
                using var stream = new FileStream(pcaPath, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                using var reader = new StreamReader(stream);

                // Each line is split on '|', giving the path in the first field and the launch
                // time in the second. Lines with fewer than two fields are counted as examined,
                // then skipped.
                for (string? line = reader.ReadLine(); line is not null; line = reader.ReadLine())
                {
                    run.Examined();
                    string[] parts = line.Split('|');
                    if (parts.Length < 2)
                        continue;

                    string path = parts[0];
                    var lastRun = ParsePcaTime(parts[1]);
                    context.Executions.Add(new ExecutionRecord(path, lastRun, "PCA"));

                    // As with BAM, older records are kept in Executions but not matched; lines
                    // whose time did not parse are still matched.
                    if (lastRun is { } t && t < context.CutoffUtc)
                        continue;

                    context.MatchArtifact(run, path, "PCA launch log", EvidenceKind.Execution, lastRun);
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Access and I/O errors mark the run partial instead of failing it, and records
                // added before the error stay in Executions.
                run.Partial("PCA launch log not readable without elevation.");
            }
            catch (IOException e)
            {
                run.Partial("PCA launch log could not be read: " + e.Message);
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// After trimming, only the exact pattern year-month-day hour:minute:second.milliseconds is
    /// accepted, and it is read as UTC. Any other text, such as seconds without milliseconds, gives
    /// null.
    /// </summary>
    internal static DateTimeOffset? ParsePcaTime(string text) =>
        DateTimeOffset.TryParseExact(text.Trim(), "yyyy-MM-dd HH:mm:ss.fff",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal,
            out var stamp) ? stamp : null;
}

/// <summary>
/// AppCompatCache (Shimcache). An entry is corroboration that a file existed rather than proof of execution.
/// </summary>
public sealed class ShimcacheModule : IScanModule
{
    public string Name => "Shimcache";
    public string Description => "Parsing AppCompatCache (Shimcache) file presence records";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        using var key = Reg.Open(RegistryHive.LocalMachine,
            @"SYSTEM\CurrentControlSet\Control\Session Manager\AppCompatCache");

        // A missing key and a value that is not binary both end in the same note.
        if (key?.GetValue("AppCompatCache") is not byte[] blob)
        {
            run.Note("AppCompatCache value not readable.");
            return Task.CompletedTask;
        }

        foreach (var (path, lastModified) in ShimcacheParser.Parse(blob))
        {
            run.Examined();
            // Entries are matched as Presence rather than Execution. They are neither added to
            // Executions nor filtered by the cutoff.
            context.MatchArtifact(run, path, "Shimcache", EvidenceKind.Presence, lastModified,
                new Dictionary<string, string>
                {
                    ["note"] = "Shimcache shows the file existed; it does not prove execution on Windows 10/11.",
                });
        }

        return Task.CompletedTask;
    }
}

/// <summary>Parser for the AppCompatCache (Shimcache) blob.</summary>
public static class ShimcacheParser
{
    public static IEnumerable<(string Path, DateTimeOffset? LastModified)> Parse(byte[] data)
    {
        // Parsing is lazy, so entries are decoded only as the caller enumerates them. A blob under
        // 52 bytes yields nothing.
        if (data.Length < 52)
            yield break;

        // The first 32-bit integer is read as the offset of the first entry.
        int offset = BitConverter.ToInt32(data, 0);
        // 48 = Windows 7, 52 = Windows 8/8.1, 128 = Windows 10/11. Anything else would mean the blob
        // does not start with a recognised header, so fall back to probing from 52.
        if (offset is not (48 or 52 or 128))
            offset = 52;

        // Each entry has a 4-byte ASCII signature, a 32-bit data size at +8, and its data from
        // +12. The 12-byte header must fit before anything is read.
        while (offset + 12 <= data.Length)
        {
            string magic = Encoding.ASCII.GetString(data, offset, 4);
            // The walk ends at the first unrecognised signature, so no later entries are read.
            if (magic is not ("10ts" or "00ts"))
                yield break;

            int entrySize = BitConverter.ToInt32(data, offset + 8);
            int dataStart = offset + 12;
            // A non-positive size, or data running past the end of the blob, also ends the walk.
            if (entrySize <= 0 || dataStart + entrySize > data.Length)
                yield break;

            // The path length is a byte count of UTF-16 text, capped at entrySize - 2. Example: a
            // length of 20 decodes 10 characters starting at dataStart + 2.
            int pathLength = BitConverter.ToUInt16(data, dataStart);
            string path = Encoding.Unicode.GetString(data, dataStart + 2, Math.Min(pathLength, entrySize - 2));

            // The stamp is read directly after the path bytes when 8 bytes remain in the blob;
            // otherwise it is null.
            int stampAt = dataStart + 2 + pathLength;
            DateTimeOffset? stamp = stampAt + 8 <= data.Length
                ? TimeUtil.FromFileTime(data.AsSpan(stampAt, 8))
                : null;

            yield return (PathUtil.NormalizeDevicePath(path), stamp);
            // The next entry begins right after this entry's data block, however much of it the
            // path and stamp used.
            offset = dataStart + entrySize;
        }
    }
}
