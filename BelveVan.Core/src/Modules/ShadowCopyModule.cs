/*
 * Finds files that were present in recent restore points on the system volume but are missing from
 * the live disk now, and reports them as findings. RunAsync gets the snapshot list from
 * SystemSnapshots, which queries WMI and keeps only snapshots whose volume matches SystemVolume.
 * For the newest MaxSnapshots snapshots, it compares the snapshot's Prefetch folder and a few user
 * folders against the live paths. Each directory walk goes through Safe, so an unreadable folder
 * yields fewer or no files rather than an exception. Matches are passed to context.MatchArtifact
 * one by one, then summary findings are raised for mass prefetch loss and for leftover deleted
 * files.
 */
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Looks inside restore points (shadow copies) for evidence that was deleted
/// after it had already been used: prefetch files that are missing from the
/// live Prefetch folder, and binaries, archives or scripts in user folders
/// that are gone now.
///
/// Only restore points on the system volume are examined, and only the most
/// recent few of them.
/// </summary>
public sealed class ShadowCopyModule : IScanModule
{
    public string Name => "ShadowCopies";
    public string Description => "Looking for deleted programs and prefetch files inside restore points";
    public bool RequiresElevation => true;

    // ------------------------------------------------------------------
    // Extensions worth recovering from a snapshot
    // ------------------------------------------------------------------

    private static readonly HashSet<string> Interesting = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".asi", ".lua", ".zip", ".rar", ".7z", ".bat", ".ps1", ".ahk",
    };

    // User folders that are walked. Restricting the walk keeps this bounded.
    private static readonly string[] SuspectFolders = { "Downloads", "Desktop", @"AppData\Local\Temp", "Documents" };

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // The comparison with "Quick" is ordinal and case-sensitive.
        if (context.Options.ScanType == "Quick")
        {
            run.Note("Skipped in Quick scans.");
            return Task.CompletedTask;
        }

        var snapshots = SystemSnapshots(run);
        if (snapshots.Count == 0)
        {
            run.Note("No restore points exist on the system drive.");
            return Task.CompletedTask;
        }

        var systemRoot = Path.GetPathRoot(Environment.SystemDirectory)!;
        var recovered = new Dictionary<string, (Snapshot Snap, string Shadow)>(StringComparer.OrdinalIgnoreCase);

        // Only the most recent few points are examined.
        var deletedTraces = new Dictionary<string, Snapshot>(StringComparer.OrdinalIgnoreCase);

        // Snapshots are visited newest first, so the TryAdd calls below keep the newest snapshot
        // that holds a given name or path.
        foreach (var snap in snapshots.OrderByDescending(s => s.Created).Take(MaxSnapshots))
        {
            ct.ThrowIfCancellationRequested();
            // Trimming and re-adding guarantees exactly one trailing backslash, so the prefix
            // slicing at 79 and 94 lines up.
            var shadowRoot = snap.Device.TrimEnd('\\') + "\\";

            string prefetch = Path.Combine(shadowRoot, "Windows", "Prefetch");
            foreach (var file in Safe(() => Directory.EnumerateFiles(prefetch, "*.pf")))
            {
                run.Examined();
                string name = Path.GetFileName(file);
                // Only the file name is compared against the live Prefetch folder, so a live file
                // with the same name hides the snapshot copy.
                if (!File.Exists(Path.Combine(PrefetchModule.PrefetchDirectory, name)))
                    deletedTraces.TryAdd(name, snap);
            }

            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // The counter is shared by all SuspectFolders of one snapshot and counts every file,
            // not just interesting ones. Once it passes MaxFilesPerSnapshot, each later folder
            // breaks on its first file.
            int seen = 0;
            foreach (string relative in SuspectFolders)
            {
                string original = Path.Combine(profile, relative);
                // A profile outside the system drive cannot be mapped into this snapshot and is
                // skipped.
                if (!PathUtil.IsUnder(original, systemRoot)) continue;
                string shadow = shadowRoot + original[systemRoot.Length..];

                var options = new System.IO.EnumerationOptions
                {
                    RecurseSubdirectories = true,
                    IgnoreInaccessible = true,
                    MaxRecursionDepth = 3,
                };

                foreach (string file in Safe(() => Directory.EnumerateFiles(shadow, "*", options)))
                {
                    if (++seen > MaxFilesPerSnapshot) break;
                    if (!Interesting.Contains(Path.GetExtension(file))) continue;
                    run.Examined();

                    // This is the inverse of the mapping at 79. It strips shadowRoot from the
                    // snapshot file path and puts the live root back to get the path to test on
                    // disk.
                    string originalPath = systemRoot + file[shadowRoot.Length..];
                    if (File.Exists(originalPath)) continue;     // still there

                    recovered.TryAdd(originalPath, (snap, file));
                }
            }
        }

        // ---- Reporting ---------------------------------------------------

        // One finding per deleted prefetch file, named after the program it
        // recorded; the restore point is where it can be recovered.
        foreach (var (name, snap) in deletedTraces)
        {
            // Prefetch names carry a hash after the last hyphen. "APP.EXE-1A2B3C4D.pf" gives
            // "APP.EXE". A name without a hyphen loses only its extension, so "foo.pf" gives
            // "foo".
            string programGuess = name.Contains('-') ? name[..name.LastIndexOf('-')] : Path.GetFileNameWithoutExtension(name);

            context.MatchArtifact(run, programGuess, "Restore point (deleted prefetch)", EvidenceKind.Execution, snap.Created,
                new Dictionary<string, string>
                {
                    ["prefetchFile"]  = name,
                    ["restorePoint"]  = snap.Created.ToString("u"),
                });
        }

        var survivingPaths = new List<string>();
        foreach (var (original, (snap, shadow)) in recovered)
        {
            var extra = new Dictionary<string, string>
            {
                ["originalPath"] = original,
                ["restorePoint"] = snap.Created.ToString("u"),
            };

            var f = context.MatchArtifact(run, shadow, "Restore point (deleted file)", EvidenceKind.Deletion, snap.Created, extra);
            // When MatchArtifact returns a finding, that finding stands for the file. Only files
            // it returns null for are gathered into the summary at 146.
            if (f is not null)
            {
                f.ArtifactPath = original;     // report the live location, not the shadow path
                continue;
            }

            survivingPaths.Add(original);
        }

        // Fewer than 20 missing prefetch files produce no anti-forensics finding. Up to 30 names
        // are listed as examples.
        if (deletedTraces.Count >= 20)
        {
            run.Report(FindingCategory.AntiForensics, Severity.Medium, EvidenceKind.Deletion, 20,
                $"{deletedTraces.Count} prefetch files exist in a restore point but were deleted since",
                "Windows removes old prefetch files on its own, but only a few at a time. Many disappearing between a restore point and now suggests the Prefetch folder was cleaned.",
                subject: "prefetch:cleared",
                metadata: new Dictionary<string, string> { ["examples"] = string.Join(", ", deletedTraces.Keys.Take(30)) });
        }

        if (survivingPaths.Count > 0)
        {
            run.Report(FindingCategory.HistoricalActivity, Severity.Info, EvidenceKind.Deletion, 10,
                $"Restore points hold {survivingPaths.Count} program(s), archive(s) or script(s) deleted since",
                "These files were in the user's folders when a restore point was taken and are gone now. They can be recovered from the restore point if staff need to inspect them.",
                subject: "shadow:deleted",
                metadata: survivingPaths.Take(40).ToDictionary(p => p, p => recovered[p].Snap.Created.ToString("yyyy-MM-dd")));
        }

        return Task.CompletedTask;
    }

    /// <summary>Volume name of the system drive, or its root if the name cannot be read.</summary>
    private static string? SystemVolume()
    {
        string root = Path.GetPathRoot(Environment.SystemDirectory)!;
        var buf = new StringBuilder(64);
        // If the call fails, the drive root is returned instead, so SystemSnapshots then compares
        // each snapshot's volume against that root string.
        return GetVolumeNameForVolumeMountPoint(root, buf, buf.Capacity) ? buf.ToString() : root;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeNameForVolumeMountPoint(string mountPoint, StringBuilder volumeName, int length);

    const int MaxSnapshots = 4;
    const int MaxFilesPerSnapshot = 20_000;

    /// <summary>
    /// The volume filter calls SystemVolume once per snapshot. The result is sorted newest first.
    /// </summary>
    internal static List<Snapshot> SystemSnapshots(ModuleRun run) =>
        List(run).Where(s => s.Volume.Equals(SystemVolume(), StringComparison.OrdinalIgnoreCase))
                 .OrderByDescending(s => s.Created).ToList();

    private static List<Snapshot> List(ModuleRun run)
    {
        var result = new List<Snapshot>();
        try
        {
            // ReturnImmediately with Rewindable false gives a forward-only result that is
            // enumerated once. The 10-second timeout bounds the WMI wait.
            using var searcher = new ManagementObjectSearcher(
                new ManagementScope(@"root\cimv2"),
                new ObjectQuery("SELECT DeviceObject, VolumeName, InstallDate FROM Win32_ShadowCopy"),
                new System.Management.EnumerationOptions { Timeout = TimeSpan.FromSeconds(10), ReturnImmediately = true, Rewindable = false });

            foreach (ManagementBaseObject o in searcher.Get())
            {
                // Each WMI object is disposed as soon as its three properties are read.
                using (o)
                {
                    // Snapshots missing a device or volume string are dropped.
                    if (o["DeviceObject"] is not string device || o["VolumeName"] is not string volume) continue;
                    // A missing InstallDate becomes DateTime.MinValue, which sorts such snapshots
                    // last and so makes them least likely to be examined.
                    DateTime created = o["InstallDate"] is string d ? ManagementDateTimeConverter.ToDateTime(d).ToUniversalTime() : DateTime.MinValue;
                    result.Add(new Snapshot(device, volume, new DateTimeOffset(created, TimeSpan.Zero)));
                }
            }
        }
        catch (ManagementException ex)               { run.Partial("Win32_ShadowCopy: " + ex.Message); }
        catch (Exception ex) when (ex is COMException or UnauthorizedAccessException)
                                                    { run.Partial("Win32_ShadowCopy: " + ex.Message); }
        return result;
    }

    public sealed record Snapshot(string Device, string Volume, DateTimeOffset Created);

    /// <summary>
    /// C# does not allow yield return inside a try that has a catch. MoveNext is therefore guarded
    /// on its own, and the yield happens outside it. An error while starting the enumeration yields
    /// nothing. An error partway through ends the sequence but keeps the items already yielded. The
    /// delegate runs only when iteration begins.
    /// </summary>
    private static IEnumerable<string> Safe(Func<IEnumerable<string>> enumerate)
    {
        IEnumerator<string> e;
        try { e = enumerate().GetEnumerator(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            yield break;
        }

        using (e)
        {
            while (true)
            {
                try { if (!e.MoveNext()) break; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { break; }
                yield return e.Current;
            }
        }
    }
}
