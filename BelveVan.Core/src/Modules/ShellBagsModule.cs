using System.Buffers.Binary;
using System.IO;
using System.Text;
using Microsoft.Win32;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;
using Severity = BelveVan.Shared.Severity;

namespace BelveVan.Core.Modules;

/// <summary>
/// Explorer remembers the folders it has shown in the ShellBags registry keys. A folder opened there stays
/// recorded after it is deleted or its drive is removed, which the execution history cannot show. Each
/// folder is matched by path and name against the database and reported with the time its slot was last
/// written and the folder's modified time. The items are binary and parsed by byte offset; a path is the
/// item's own name joined onto the path of its parent key.
/// </summary>
public sealed class ShellBagsModule : IScanModule
{
    private const int MaxDepth = 40;
    private const int MaxEntries = 50_000;
    private const int MaxShownLength = 200;

    private static readonly string UserProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Folder GUIDs to real paths on this machine. Shell roots such as This PC map to an empty path, so a
    /// drive below them starts the path.
    /// </summary>
    internal static readonly Dictionary<string, string> KnownFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["{20D04FE0-3AEA-1069-A2D8-08002B30309D}"] = "", // This PC
        ["{F02C1A0D-BE21-4350-88B0-7367FC96EF3C}"] = "", // Network
        ["{208D2C60-3AEA-1069-A2D7-08002B30309D}"] = "", // Network
        ["{679F85CB-0220-4080-B29B-5540CC05AAB6}"] = "", // Quick access
        ["{F874310E-B6B7-47DC-BC84-B9E6B38F5903}"] = "",
        ["{59031A47-3F72-44A7-89C5-5595FE6B30EE}"] = UserProfile,
        ["{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}"] = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        ["{374DE290-123F-4565-9164-39C4925E467B}"] = Path.Combine(UserProfile, "Downloads"),
        ["{088E3905-0323-4B02-9826-5D99428E115F}"] = Path.Combine(UserProfile, "Downloads"),
        ["{FDD39AD0-238F-46AF-ADB4-6C85480369C7}"] = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        ["{D3162B92-9365-467A-956B-92703ACA08AF}"] = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        ["{24AD3AD4-A569-4530-98E1-AB02F9417AA8}"] = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        ["{3ADD1653-EB32-4CB0-BBD7-DFA0ABB5ACCA}"] = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        ["{3DFDF296-DBEC-4FB4-81D1-6A3438BCF4DE}"] = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
        ["{1CF1260C-4DD0-4EBB-811F-33C572699FDE}"] = Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
        ["{F86FA3AB-70D2-4FC7-9C99-FCBF05467F3A}"] = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
        ["{A0953C92-50DC-43BF-BE83-3742FED03C9C}"] = Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
    };

    /// <summary>The BagMRU keys read from the current user's registry.</summary>
    private static readonly string[] Roots =
    [
        @"Software\Classes\Local Settings\Software\Microsoft\Windows\Shell\BagMRU",
        @"Software\Microsoft\Windows\Shell\BagMRU",
        @"Software\Microsoft\Windows\ShellNoRoam\BagMRU",
    ];

    public string Name => "ShellBags";
    public string Description => "Checking folders opened in Explorer (ShellBags) for cheat folders";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var walker = new Walker(context, run, ct);
        var loaded = false;
        foreach (var root in Roots)
        {
            using var key = Reg.Open(RegistryHive.CurrentUser, root);
            if (key is null) continue;
            loaded = true;
            // The shell namespace starts at the desktop.
            walker.Walk(key, Environment.GetFolderPath(Environment.SpecialFolder.Desktop), 0, inside: null, keyName: @"HKCU\" + root);
            // Once the cap is hit the remaining roots are not opened at all.
            if (walker.Truncated) break;
        }

        // Not loaded means none of the three roots exists, as opposed to roots that exist but hold
        // nothing.
        if (!loaded)
        {
            run.Note("No ShellBags found (Explorer was never used with this account, or they were deleted).");
            return Task.CompletedTask;
        }

        if (walker.Truncated) run.Partial($"Stopped after {MaxEntries} ShellBag entries.");
        if (walker.Unparsed > 0)
        {
            run.Note($"{walker.Unparsed} ShellBag item(s) of an unsupported type (phones, control panel, search results) were skipped by name.");
        }

        walker.ReportAll();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Matches one folder against the database: first by its full path, then by its bare name against
    /// the known product names.
    /// </summary>
    internal static IndicatorMatch? MatchFolder(DetectionDatabase db, string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var folder = path.TrimEnd('\\');
        var name = Path.GetFileName(folder);
        // Names starting with '<' are placeholders for unknown roots or unparsed items and must
        // not be matched as real folder names.
        if (name.Length == 0 || name.StartsWith('<')) return null;

        // The trailing backslash lets path indicators that end in a separator match this folder as
        // a directory.
        var byPath = db.MatchName(folder + @"\");
        if (byPath is not null) return byPath;
        var byName = db.MatchProduct([name]);
        // A product-name match is reported as a match on the folder name.
        return byName is null ? null : new IndicatorMatch(byName.Indicator, "folder name", name);
    }

    private enum FolderPresence { Exists, Deleted, DriveMissing, Unknown }

    private sealed class Hit
    {
        public required string Path { get; init; }
        public DateTimeOffset? Written { get; set; }
        public DateTimeOffset? Modified { get; init; }
        public required IndicatorMatch Match { get; init; }
        public required string RegistryKey { get; init; }
        public int Subfolders { get; set; } // MRU items inside this folder.
    }

    private sealed class Walker(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        public bool Truncated { get; private set; }
        public int Unparsed { get; private set; }

        private readonly Dictionary<string, Hit> _hits = new(StringComparer.OrdinalIgnoreCase);
        private int _entries;

        public void Walk(RegistryKey key, string parentPath, int depth, Hit? inside, string keyName)
        {
            // Bounds recursion so a deeply nested or looping hive cannot overflow the stack; keys
            // below depth 40 are silently ignored.
            if (depth > MaxDepth) return;

            var keyWritten = OfflineHive.LastWrite(key);
            foreach (var valueName in key.GetValueNames())
            {
                ct.ThrowIfCancellationRequested();
                // Only numbered values hold shell items; other values in the key are skipped
                // without counting.
                if (!int.TryParse(valueName, out _)) continue; // MRUListEx and friends.
                if (key.GetValue(valueName) is not byte[] data) continue;
                // The count covers every numbered binary value across all roots, so the cap stops
                // the whole scan, not just one root.
                if (++_entries > MaxEntries) { Truncated = true; return; }

                run.Examined();
                var item = ParseItem(data);
                if (item is null) Unparsed++;
                var path = Append(parentPath, item);

                using var child = key.OpenSubKey(valueName);
                var written = child is not null ? OfflineHive.LastWrite(child) : null;
                // The sub-key's own last write, else the parent key's.
                var seen = written ?? keyWritten;

                // Once inside a matched folder, every item below it only raises that hit's
                // Subfolders count and is never matched on its own, so a matched tree gives one
                // finding, not one per subfolder.
                var folderHit = inside;
                if (folderHit is not null) folderHit.Subfolders++;
                else if (item?.Kind == ShellItemKind.Folder)
                {
                    var match = MatchFolder(context.Database, path);
                    if (match is not null)
                    {
                        // The same folder can appear under more than one BagMRU root or slot; it
                        // is merged into one hit keyed by path (case-insensitive), keeping the
                        // latest write time seen.
                        if (_hits.TryGetValue(path, out var existing))
                        {
                            if (seen > (existing.Written ?? DateTimeOffset.MinValue)) existing.Written = seen;
                            folderHit = existing;
                        }
                        else
                        {
                            folderHit = new Hit { Path = path, Match = match, RegistryKey = keyName + @"\" + valueName, Written = seen, Modified = item.Modified };
                            _hits[path] = folderHit;
                        }
                    }
                }

                // The current hit, or null, is passed down so descendants attach to it; the path
                // grows from this item even when it could not be parsed, through the "<?>"
                // placeholder.
                if (child is not null) Walk(child, path, depth + 1, folderHit, keyName + @"\" + valueName);
                if (Truncated) break;
            }
        }

        public void ReportAll()
        {
            foreach (var hit in _hits.Values)
            {
                // Only hits with a known write time older than the cutoff are dropped; a hit with
                // no time is always reported.
                if (hit.Written is { } written && written < context.CutoffUtc) continue;
                var indicator = hit.Match.Indicator;
                var state = ShellBagsModule.FolderState(hit.Path);
                var gone = state is FolderPresence.Deleted or FolderPresence.DriveMissing;
                var metadata = new Dictionary<string, string>
                {
                    ["source"] = "ShellBags",
                    ["matchedOn"] = hit.Match.MatchedOn,
                    ["indicatorType"] = indicator.Type,
                    ["registryKey"] = hit.RegistryKey,
                    ["folderExists"] = state is FolderPresence.Exists ? "yes" : state is FolderPresence.Unknown ? "unknown" : "no",
                };
                if (hit.Written is { } seen) metadata["slotLastWritten"] = seen.ToString("u");
                if (hit.Modified is { } modified) metadata["folderModified"] = modified.ToString("u");
                if (hit.Subfolders > 0) metadata["subfoldersOpened"] = hit.Subfolders.ToString();
                if (state == FolderPresence.DriveMissing)
                {
                    metadata["note"] = "The drive is not connected now (USB stick, removed or unmounted drive).";
                }

                var shown = ShellBagsModule.Shorten(hit.Path);
                var word = hit.Match.Describe();
                var inside = hit.Subfolders > 0 ? $" {hit.Subfolders} subfolder(s) inside it were opened too." : "";
                var goneText = state switch
                {
                    FolderPresence.Deleted => " The folder no longer exists: it was opened and later deleted or renamed.",
                    FolderPresence.DriveMissing => " It was on a drive that is not connected now, such as a USB stick.",
                    _ => "",
                };
                var reason = $"Explorer's folder history (ShellBags) shows the folder \"{shown}\" was opened. "
                    + $"{word}{inside}{goneText} Opening a folder is not running a cheat; compare with the execution history.";

                // A folder that is gone gains 10 points; a match on the folder name alone loses 10.
                var confidence = Math.Clamp(indicator.Confidence + (gone ? 10 : 0)
                    - (hit.Match.MatchedOn == "folder name" ? 10 : 0), 0, 100);
                run.Report(new Finding
                {
                    Category = FindingCategory.HistoricalActivity,
                    Severity = TextUtil.MinSeverity(indicator.Severity, gone ? Severity.High : Severity.Medium),
                    Kind = gone ? EvidenceKind.Deletion : EvidenceKind.Presence,
                    Confidence = confidence,
                    Title = indicator.Name + " folder opened in Explorer" + (state == FolderPresence.Deleted ? " (folder since deleted)" : ""),
                    Reason = reason,
                    ArtifactPath = hit.Path,
                    Timestamp = hit.Written,
                    IndicatorId = indicator.Id,
                    Subject = PathUtil.FileNameKey(hit.Path),
                    Metadata = metadata,
                });
            }
        }
    }

    private static FolderPresence FolderState(string path)
    {
        // Relative paths and placeholder paths cannot be checked on disk.
        if (!Path.IsPathFullyQualified(path) || path.Contains('<')) return FolderPresence.Unknown;
        try
        {
            if (Directory.Exists(path)) return FolderPresence.Exists;
            // UNC and device paths: a failed existence test does not prove absence.
            if (path.StartsWith(@"\\", StringComparison.Ordinal)) return FolderPresence.Unknown;
            var root = Path.GetPathRoot(path);
            // A missing root means the drive itself is absent; only when the root exists is the
            // folder counted as deleted.
            return root is not null && !Directory.Exists(root) ? FolderPresence.DriveMissing : FolderPresence.Deleted;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return FolderPresence.Unknown; }
    }

    internal enum ShellItemKind { Root, Drive, Folder, Network }
    internal sealed record ShellItem(ShellItemKind Kind, string Name, DateTimeOffset? Modified = null);

    internal static string Append(string parent, ShellItem? item)
    {
        if (item is null) return Join(parent, "<?>");
        return item.Kind switch
        {
            ShellItemKind.Root => KnownFolders.TryGetValue(item.Name, out var path) ? path : "<" + item.Name + ">",
            ShellItemKind.Drive or ShellItemKind.Network => item.Name,
            _ => Join(parent, item.Name),
        };
    }

    private static string Join(string parent, string name) =>
        parent.Length == 0 ? name : parent.TrimEnd('\\') + @"\" + name;

    /// <summary>
    /// Parses one shell item by its documented offsets (Windows SDK ITEMIDLIST / ShellBags layout).
    /// The class byte carries the type in its high nibble; FILE entries follow with a DOS date/time,
    /// and the full Unicode name may sit inside an Extension Block (signature 0xBEEF0004), possibly at
    /// an offset the fixed layout does not point at.
    /// </summary>
    internal static ShellItem? ParseItem(byte[] data)
    {
        // Malformed items give null and are counted as unparsed instead of ending the scan.
        try { return Parse(data); } catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or OverflowException) { return null; }
    }

    /// <summary>
    /// Parses one shell item by its documented offsets. A size the entry does not have is clamped to the
    /// bytes that were actually stored.
    /// </summary>
    private static ShellItem? Parse(byte[] d)
    {
        if (d.Length < 3) return null;
        int size = BinaryPrimitives.ReadUInt16LittleEndian(d);
        // A stored size below 3 or beyond the buffer is replaced by the buffer length, so later
        // reads stay inside the bytes present.
        if (size < 3 || size > d.Length) size = d.Length; // never trust a size the entry does not have
        var type = d[2];

        if (type == 0x1f && size >= 20) // ROOT_FOLDER: a known-folder GUID (My Computer, network, ...).
        {
            // The "B" format gives the braced form used as keys in KnownFolders.
            return new ShellItem(ShellItemKind.Root, new Guid(d.AsSpan(4, 16)).ToString("B").ToUpperInvariant());
        }
        if (type is >= 0x20 and <= 0x2f) // VOLUME / drive.
        {
            if (size >= 6 && char.IsAsciiLetter((char)d[3]) && d[4] == ':')
            {
                return new ShellItem(ShellItemKind.Drive, char.ToUpperInvariant((char)d[3]) + @":\");
            }
            // A volume item with no drive letter is treated as a root GUID, so it resolves through
            // KnownFolders like a shell root.
            return size >= 20 ? new ShellItem(ShellItemKind.Root, new Guid(d.AsSpan(4, 16)).ToString("B").ToUpperInvariant()) : null;
        }
        if (type is >= 0x30 and <= 0x3f) // FILE entry (folder, file or zip contents).
        {
            // Bit 0x04 of the type byte marks the short name as Unicode rather than ANSI.
            return ParseFileEntry(d, 0, size, unicode: (type & 0x04) != 0);
        }
        if (type is >= 0x40 and <= 0x4f && size > 6) // Network location, ANSI path after a size word.
        {
            var path = ReadAnsi(d, 5, size);
            // Only UNC paths are kept; any other network item is treated as unparsed.
            return path.StartsWith(@"\\", StringComparison.Ordinal) ? new ShellItem(ShellItemKind.Network, path.TrimEnd('\\')) : null;
        }
        if (type == 0x74 && size > 24 && d[6] == 0x43 && d[7] == 0x46 && d[8] == 0x53 && d[9] == 0x46) // 'CFSF' delegate item.
        {
            var innerSize = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(10, 2));
            // The inner entry must hold the 14-byte fixed part and fit inside the outer item, or
            // the item is rejected.
            if (innerSize < 14 || 10 + innerSize > size) return null;
            var inner = ParseFileEntry(d, 10, innerSize, unicode: false);
            if (inner is not null)
            {
                var longName = LongName(d, 10, size); // A long name anywhere in the whole item wins.
                if (longName is not null) return inner with { Name = longName };
            }

            return inner;
        }
        return null;
    }

    private static ShellItem? ParseFileEntry(byte[] d, int start, int size, bool unicode)
    {
        var end = Math.Min(d.Length, start + size);
        if (start + 15 > end) return null;
        var modified = DosTime(BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(start + 8, 2)),
                               BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(start + 10, 2)));
        var shortName = unicode ? ReadUnicode(d, start + 14, end) : ReadAnsi(d, start + 14, end);
        // A long name from an extension block takes precedence over the short name.
        var name = LongName(d, start + 14, end) ?? shortName;
        // A name with characters not allowed in file names is rejected, so garbage bytes do not
        // become path parts.
        if (string.IsNullOrWhiteSpace(name) || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return null;
        return new ShellItem(ShellItemKind.Folder, name, modified);
    }

    /// <summary>
    /// Scans for an Extension Block (signature BEEF0004, version 3 or later) and reads the Unicode long
    /// name at the offset its version gives.
    /// </summary>
    internal static string? LongName(byte[] d, int from, int end)
    {
        // Starts at least at index 4 because the block header begins four bytes before the
        // signature.
        for (var i = Math.Max(from, 4); i + 4 <= end; i++)
        {
            // The signature is matched as its little-endian bytes 04 00 EF BE.
            if (d[i] != 0x04 || d[i + 1] != 0x00 || d[i + 2] != 0xef || d[i + 3] != 0xbe) continue;
            var start = i - 4;
            var size = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(start, 2));
            var version = BinaryPrimitives.ReadUInt16LittleEndian(d.AsSpan(start + 2, 2));
            // The long name's offset depends on the block's version.
            var offset = version >= 9 ? 46 : version >= 8 ? 42 : version >= 7 ? 38 : 20;
            // The block's own size must cover the name offset and fit before the end, so a false
            // signature match inside other data is skipped.
            if (version >= 3 && size >= offset + 2 && start + size <= end)
            {
                var name = ReadUnicode(d, start + offset, start + size);
                if (name.Length > 0) return name;
            }
        }

        return null;
    }

    /// <summary>DOS timestamps carry no time zone; they are kept as stored. Invalid dates give null.</summary>
    private static DateTimeOffset? DosTime(ushort date, ushort time)
    {
        if (date == 0) return null;
        var year = 1980 + (date >> 9);
        var month = (date >> 5) & 0xf;
        var day = date & 0x1f;
        var hour = time >> 11;
        var minute = (time >> 5) & 0x3f;
        // Seconds are stored halved, so a field value of 29 gives 58 seconds.
        var second = (time & 0x1f) * 2;
        // Checking the day against DaysInMonth keeps the constructor from throwing on dates such
        // as February 30.
        if (month is < 1 or > 12 || day < 1 || day > DateTime.DaysInMonth(year, month) || hour > 23 || minute > 59 || second > 59) return null;
        return new DateTimeOffset(year, month, day, hour, minute, second, TimeSpan.Zero);
    }

    private static string ReadAnsi(byte[] d, int start, int end)
    {
        var i = start;
        while (i < end && d[i] != 0) i++;
        // A start at or past the end returns an empty string instead of throwing.
        return start < end ? TextUtil.Ansi.GetString(d, start, i - start) : "";
    }

    private static string ReadUnicode(byte[] d, int start, int end)
    {
        var i = start;
        while (i + 1 < end && !(d[i] == 0 && d[i + 1] == 0)) i += 2; // Stops at a two-byte terminator.
        return start < end ? Encoding.Unicode.GetString(d, start, i - start) : "";
    }

    internal static string Shorten(string value) => TextUtil.Shorten(value, MaxShownLength, true);
}
