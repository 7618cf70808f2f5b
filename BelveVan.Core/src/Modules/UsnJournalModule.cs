using System.IO;
using System.Runtime.InteropServices;

using Microsoft.Win32.SafeHandles;

using BelveVan.Core.Forensics;
using BelveVan.Core.Native;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Reads the NTFS change journal ($UsnJrnl). Every file creation, deletion, rename and close is
/// recorded here, so it survives even when the user empties the Recycle Bin. Classic targets:
/// executables renamed to look like media, Prefetch files deleted right before the check, and a
/// journal instance created recently (meaning an older one was deleted with fsutil).
/// </summary>
public sealed class UsnJournalModule : IScanModule
{
    public const uint USN_REASON_FILE_CREATE = 0x00000100;
    public const uint USN_REASON_FILE_DELETE = 0x00000200;
    public const uint USN_REASON_RENAME_OLD_NAME = 0x00001000;
    public const uint USN_REASON_RENAME_NEW_NAME = 0x00002000;
    public const uint USN_REASON_CLOSE = 0x80000000;
    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".dll", ".sys", ".asi", ".scr" };
    private static readonly HashSet<string> DisguiseExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".txt", ".log", ".mp3", ".mp4", ".pdf", ".ini", ".cfg", ".json", ".xml", ".docx", ".wav" };

    /// <summary>Size of the newest part of the journal that is read. The journal itself can be a GB.</summary>
    private const long WindowBytes = 32L * 1024 * 1024;

    public string Name => "UsnJournal";
    public string Description => "Reading the NTFS USN change journal for deleted and renamed files";
    public bool RequiresElevation => true;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // Trimming the backslash leaves a drive root such as "C:". ScanVolume prefixes it with
        // \\.\ to open the volume itself, and that form must not end in a backslash.
        var systemDrive = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))!.TrimEnd('\\');
        // The set is case-insensitive, so a game on the system drive does not scan the same volume
        // twice.
        HashSet<string> volumes = new(StringComparer.OrdinalIgnoreCase) { systemDrive };
        if (context.Game.GtaPath is { } gta)
        {
            volumes.Add(Path.GetPathRoot(gta)!.TrimEnd('\\'));
        }

        foreach (var volume in volumes)
        {
            // A Win32 failure on one volume is recorded as partial, and the loop moves on to the
            // remaining volumes.
            try
            {
                ScanVolume(context, run, volume, ct);
            }
            catch (System.ComponentModel.Win32Exception ex)
            {
                run.Partial($"{volume}: {ex.Message}");
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Opens the raw volume for read (0x80000000 is GENERIC_READ) and reports on its change
    /// journal. A Win32 failure is thrown to RunAsync.
    /// </summary>
    private void ScanVolume(ScanContext context, ModuleRun run, string volume, CancellationToken ct)
    {
        using SafeFileHandle handle = NativeMethods.CreateFile(
            "\\\\.\\" + volume, 0x80000000,
            NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE, nint.Zero, NativeMethods.OPEN_EXISTING, 0, nint.Zero);
        if (handle.IsInvalid)
        {
            throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
        }

        // This is the same root computation as in RunAsync. Both must stay in step, or the
        // system-volume checks below stop applying.
        bool isSystemVolume = volume.Equals(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows))!.TrimEnd('\\'), StringComparison.OrdinalIgnoreCase);
        NativeMethods.USN_JOURNAL_DATA_V0? journal = QueryJournal(handle, out var error);
        if (journal is null)
        {
            if (error == NativeMethods.ERROR_JOURNAL_NOT_ACTIVE && isSystemVolume)
            {
                // On the system volume the journal is active by default; it being gone is meaningful.
                run.Report(FindingCategory.AntiForensics, Severity.Medium, EvidenceKind.Tampering, 60,
                    $"USN journal is disabled on {volume}", "The NTFS change journal is active by default on the Windows drive. It being disabled means it was deleted (e.g. 'fsutil usn deletejournal') and not yet recreated.", volume);
            }
            else if (error == NativeMethods.ERROR_JOURNAL_NOT_ACTIVE)
            {
                // A fresh disk does not automatically have a change journal, so this is a legitimate setup.
                run.Report(FindingCategory.AntiForensics, Severity.Info, EvidenceKind.Tampering, 5,
                    $"USN journal is disabled on {volume}", "This drive has no change journal. That is normal for non-system drives; it just means deleted-file history isn't available there.", volume);
            }
            else
            {
                run.Partial($"{volume}: could not query journal (error {error}).");
            }
            return;
        }

        NativeMethods.USN_JOURNAL_DATA_V0 data = journal.Value;
        // The journal ID is read as a FILETIME and gives the journal's creation time.
        var created = TimeUtil.FromFileTime((long)data.UsnJournalID);
        context.AddTimeline($"Change journal created ({volume})", created);

        var installed = context.System.OsInstallDate;
        // This needs a journal on the system volume created under 3 days ago, and more than 1 day
        // after the OS install (or with the install date unknown). For example, installed 2 days
        // ago and journal created 1.5 days ago is 0.5 day apart, so nothing is reported.
        if (isSystemVolume && created is { } cr && DateTimeOffset.UtcNow - cr < TimeSpan.FromDays(3) && (installed is null || cr - installed.Value > TimeSpan.FromDays(1)))
        {
            run.Report(FindingCategory.AntiForensics, Severity.Medium, EvidenceKind.Tampering, 65,
                $"USN journal on {volume} was recreated recently",
                $"The change journal was created at {cr:u}, long after Windows was installed{(installed is null ? "" : $" ({installed:u})")}. Deleting the journal erases the history of deleted and renamed files.",
                volume, cr, new Dictionary<string, string> { ["journalCreated"] = cr.ToString("u") });
        }

        List<UsnRecord> deletedPrefetch = new();
        List<UsnRecord> deletedExecutables = new();
        DateTimeOffset? oldest = null;
        var count = 0;
        var truncated = false;

        // Read the journal from the end. The stream can be multiple gigabytes while the file names
        // that matter — both the source of a rename and the file behind it — are recorded within
        // minutes, so the newest part of it covers everything.
        foreach (var (start, end) in TailWindows(data.FirstUsn, data.NextUsn, WindowBytes))
        {
            // The record budget is checked before each window, so reading stops at the first
            // window after the limit is reached.
            if (count >= context.Options.MaxUsnRecords)
            {
                truncated = true;
                break;
            }

            // A rename in this window can have its "old name" record just before the window —
            // read a little further back only to pick up those names.
            Dictionary<ulong, string> oldNames = new();
            List<UsnRecord> records = new();
            // The read starts 4096 bytes early, clamped to FirstUsn. Records before start feed
            // only oldNames and are never counted or processed.
            foreach (var record in ReadJournal(handle, data.UsnJournalID, Math.Max(data.FirstUsn, start - 4096), end, ct))
            {
                if (record.Usn >= start)
                {
                    records.Add(record);
                }
                else if ((record.Reason & USN_REASON_RENAME_OLD_NAME) != 0)
                {
                    oldNames[record.FileReference] = record.FileName;
                }
            }
            // Records are in ascending USN order, so dropping from the front keeps the newest. For
            // example, count 990, a limit of 1000 and 50 new records give excess 40, and the
            // newest 10 are kept.
            var excess = count + records.Count - context.Options.MaxUsnRecords;
            if (excess > 0)
            {
                records.RemoveRange(0, excess);
                truncated = true;
            }
            count += records.Count;

            foreach (var record in records)
            {
                ProcessRecord(context, run, volume, record, oldNames, deletedPrefetch, deletedExecutables, ref oldest);
            }
        }

        // Only records kept after the budget trim are counted; the look-back records before start
        // are not.
        run.Examined(count);
        if (truncated)
        {
            run.Partial($"{volume}: stopped after the newest {count} journal records.");
        }

        // Bulk deletion of prefetch files right before a check is a well-known cleaning step.
        var recentPrefetch = deletedPrefetch.Where(r => r.Time > DateTimeOffset.UtcNow.AddDays(-7)).ToList();
        // A threshold of 25 separates a bulk deletion from the few files Windows trims on its own.
        if (recentPrefetch.Count >= 25)
        {
            run.Report(FindingCategory.AntiForensics, Severity.Medium, EvidenceKind.Tampering, 65,
                $"{recentPrefetch.Count} prefetch files deleted in the last 7 days",
                "Windows only trims a few prefetch files when the folder is full. Bulk deletion of .pf files is a typical step of trace-cleaning before a PC check.",
                PrefetchModule.PrefetchDirectory, recentPrefetch.Max(r => r.Time),
                new Dictionary<string, string> { ["files"] = string.Join("; ", recentPrefetch.OrderByDescending(r => r.Time).Take(30).Select(r => $"{r.FileName} @ {r.Time:u}")) });
        }

        if (deletedExecutables.Count > 0)
        {
            // Updaters and installers delete executables routinely. This is context for staff —
            // correlating the name, time and path with the reported incident — not evidence on its own.
            run.Report(FindingCategory.HistoricalActivity, Severity.Info, EvidenceKind.Deletion, 10,
                $"{deletedExecutables.Count} executable file(s) deleted on {volume} in the look-back window",
                "Context for staff, including normal updater and installer activity. Compare names and times with the reported incident.",
                volume, deletedExecutables.Max(r => r.Time),
                new Dictionary<string, string> { ["files"] = string.Join("; ", deletedExecutables.OrderByDescending(r => r.Time).Take(60).Select(r => $"{r.FileName} @ {r.Time:u}")) });
        }

        if (oldest is { } o)
        {
            run.Note($"{volume}: {count} records, oldest {o:u}.");
        }
    }

    /// <summary>The trailing part of the journal, newest window first, as <c>(start, end)</c> pairs of
    /// fixed size at most. The journal is a stream; names that matter for a report were recorded
    /// minutes before the check, so the newest part is sufficient.</summary>
    internal static IEnumerable<(long start, long end)> TailWindows(long firstUsn, long nextUsn, long windowBytes)
    {
        // Windows are at least 4096 bytes. Each start is rounded down to a 4096 boundary and
        // clamped to firstUsn. For example, first 0, next 100000 and a 40960-byte window give
        // (57344,100000), (16384,57344), (0,16384).
        windowBytes = Math.Max(windowBytes, 4096);
        long start;
        // Each window ends where the previous one started, so windows never overlap. The loop
        // stops once end reaches firstUsn, and an empty journal yields nothing.
        for (long end = nextUsn; end > firstUsn; end = start)
        {
            start = Math.Max(firstUsn, (end - windowBytes) & ~4095L);
            yield return (start, end);
        }
    }

    /// <summary>
    /// Handles one record. It updates the oldest time seen, collects deleted prefetch files and
    /// executables, and reports known names and executables disguised by a rename.
    /// </summary>
    private static void ProcessRecord(ScanContext context, ModuleRun run, string volume, UsnRecord record, Dictionary<ulong, string> oldNames,
        List<UsnRecord> deletedPrefetch, List<UsnRecord> deletedExecutables, ref DateTimeOffset? oldest)
    {
        // The oldest time is tracked before the cutoff filter, so the closing note shows the real
        // age of what was read.
        if (record.Time is { } t)
        {
            if (oldest is null || t < oldest.Value)
            {
                oldest = t;
            }
        }

        // A record without a timestamp is not cut off and is processed.
        if (record.Time is { } time && time < context.CutoffUtc)
        {
            return;
        }

        var extension = Path.GetExtension(record.FileName);
        // Old-name records are stored before the CLOSE filter below. They are needed later by the
        // matching new-name record, even though they are not reported themselves.
        if ((record.Reason & USN_REASON_RENAME_OLD_NAME) != 0)
        {
            oldNames[record.FileReference] = record.FileName;
        }

        // Only react on the final record of an operation (USN_REASON_CLOSE), otherwise each step is reported.
        var deleted = (record.Reason & USN_REASON_FILE_DELETE) != 0;
        var renamedTo = (record.Reason & USN_REASON_RENAME_NEW_NAME) != 0;
        var created = (record.Reason & USN_REASON_FILE_CREATE) != 0;
        // A record needs a create, delete or new-name reason, and must also carry CLOSE.
        if ((!deleted && !renamedTo && !created) || (record.Reason & USN_REASON_CLOSE) == 0)
        {
            return;
        }

        if (deleted && extension.Equals(".pf", StringComparison.OrdinalIgnoreCase))
        {
            deletedPrefetch.Add(record);
        }

        if (deleted && ExecutableExtensions.Contains(extension))
        {
            deletedExecutables.Add(record);
        }

        var kind = deleted ? EvidenceKind.Deletion : EvidenceKind.Modification;
        var action = deleted ? "deleted" : renamedTo ? "renamed" : "created";
        Dictionary<string, string> data = new()
        {
            ["volume"] = volume,
            ["action"] = action,
            ["usn"] = record.Usn.ToString(),
            ["fileReference"] = record.FileReference.ToString("X"),
            ["note"] = "The journal stores the file name only; the directory is shown when it could be resolved."
        };

        if (renamedTo && oldNames.TryGetValue(record.FileReference, out var previous))
        {
            data["previousName"] = previous;
        }

        // A file that is named like a program we know is high value.
        if (context.MatchArtifact(run, record.FileName, "USN journal (" + action + ")", kind, record.Time, data) != null)
        {
            return;
        }

        // A rename to a media/document extension is the usual way a program is disguised.
        if (renamedTo
            && oldNames.TryGetValue(record.FileReference, out var old)
            && ExecutableExtensions.Contains(Path.GetExtension(old))
            && DisguiseExtensions.Contains(extension)
            && context.MatchArtifact(run, old, "USN journal (renamed from)", EvidenceKind.Modification, record.Time, data) == null)
        {
            run.Report(FindingCategory.AntiForensics, Severity.Low, EvidenceKind.Modification, 40,
                $"Executable renamed to \"{record.FileName}\"", $"\"{old}\" was renamed to \"{record.FileName}\", changing an executable extension to a non-executable one. This is used to hide programs from casual inspection.",
                record.FileName, record.Time, data, PathUtil.FileNameKey(old));
        }
    }

    /// <summary>
    /// Returns null with the Win32 error set when the query fails; the error is 0 on success. The
    /// buffer is freed on both paths.
    /// </summary>
    private static NativeMethods.USN_JOURNAL_DATA_V0? QueryJournal(SafeFileHandle handle, out int error)
    {
        var size = Marshal.SizeOf<NativeMethods.USN_JOURNAL_DATA_V0>();
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (!NativeMethods.DeviceIoControl(handle, NativeMethods.FSCTL_QUERY_USN_JOURNAL, nint.Zero, 0, buffer, size, out _, nint.Zero))
            {
                error = Marshal.GetLastWin32Error();
                return null;
            }

            error = 0;
            return Marshal.PtrToStructure<NativeMethods.USN_JOURNAL_DATA_V0>(buffer);
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    /// <summary>
    /// This is a lazy iterator. The buffers are freed only when enumeration finishes or the
    /// enumerator is disposed.
    /// </summary>
    private static IEnumerable<UsnRecord> ReadJournal(SafeFileHandle handle, ulong journalId, long startUsn, long endUsn, CancellationToken ct)
    {
        const int bufferSize = 1024 * 1024;
        var output = Marshal.AllocHGlobal(bufferSize);
        var inputSize = Marshal.SizeOf<NativeMethods.READ_USN_JOURNAL_DATA_V0>();
        var input = Marshal.AllocHGlobal(inputSize);

        try
        {
            NativeMethods.READ_USN_JOURNAL_DATA_V0 request = new()
            {
                StartUsn = startUsn,
                // Everything is requested and filtered later.
                ReasonMask = 0xFFFFFFFF,
                UsnJournalID = journalId
            };

            // Each call returns a batch. The first 8 bytes of the output are the USN at which the
            // next call should start.
            while (request.StartUsn < endUsn)
            {
                ct.ThrowIfCancellationRequested();
                Marshal.StructureToPtr(request, input, false);
                if (!NativeMethods.DeviceIoControl(handle, NativeMethods.FSCTL_READ_USN_JOURNAL, input, inputSize, output, bufferSize, out var returned, nint.Zero))
                {
                    var error = Marshal.GetLastWin32Error();
                    // The end of the journal, or a start point already purged from it, ends the read.
                    if (error is NativeMethods.ERROR_HANDLE_EOF or NativeMethods.ERROR_JOURNAL_ENTRY_DELETED)
                    {
                        yield break;
                    }
                    throw new System.ComponentModel.Win32Exception(error);
                }

                // A reply holding only the next-USN header has no records, so the read ends.
                if (returned <= sizeof(long))
                {
                    yield break;
                }

                var nextUsn = Marshal.ReadInt64(output);
                foreach (var record in ParseRecords(output, returned))
                {
                    // Records are in ascending USN order, so the first one at or past endUsn ends
                    // the whole read.
                    if (record.Usn >= endUsn)
                    {
                        yield break;
                    }
                    if (record.Usn >= startUsn)
                    {
                        yield return record;
                    }
                }

                // A next USN that does not advance would repeat the same request forever, so the
                // read stops there.
                if (nextUsn <= request.StartUsn)
                {
                    yield break;
                }
                request.StartUsn = nextUsn;
            }
        }
        finally
        {
            Marshal.FreeHGlobal(output);
            Marshal.FreeHGlobal(input);
        }
    }

    /// <summary>
    /// Walks the records after the 8-byte next-USN header. Only V2 records are returned.
    /// </summary>
    private static List<UsnRecord> ParseRecords(nint buffer, int length)
    {
        List<UsnRecord> result = new();
        var offset = sizeof(long); // the first 64-bit value is the next USN
        // Sixty bytes covers the V2 header up to the file-name length and offset fields at 56 and
        // 58.
        while (offset + 60 <= length)
        {
            var entry = buffer + offset;
            var recordLength = Marshal.ReadInt32(entry);
            // A zero or negative length, or a record running past the returned bytes, stops
            // parsing rather than reading out of bounds.
            if (recordLength <= 0 || offset + recordLength > length)
            {
                break;
            }

            // Only V2 records are parsed.
            var major = Marshal.ReadInt16(entry, 4);
            if (major == 2)
            {
                // V2 layout: file reference at 8, parent reference at 16, USN at 24, timestamp at
                // 32, reason at 40.
                var fileReference = (ulong)Marshal.ReadInt64(entry, 8);
                var timestamp = Marshal.ReadInt64(entry, 32);
                var reason = (uint)Marshal.ReadInt32(entry, 40);
                var nameLength = Marshal.ReadInt16(entry, 56);
                var nameOffset = Marshal.ReadInt16(entry, 58);
                // The name length is in bytes, so it is halved to get UTF-16 characters.
                var name = Marshal.PtrToStringUni(entry + nameOffset, nameLength / 2) ?? "";
                result.Add(new UsnRecord(
                    fileReference,
                    (ulong)Marshal.ReadInt64(entry, 16),
                    Marshal.ReadInt64(entry, 24),
                    TimeUtil.FromFileTime(timestamp),
                    reason,
                    name));
            }
            // The offset advances by the record's own length for every version, so records that
            // are not V2 are skipped over and not misread.
            offset += recordLength;
        }
        return result;
    }
}
