using System.Security.Cryptography;
using BelveVan.Core.Scanning;
using BelveVan.Shared;
using SharpCompress.Archives;
using SharpCompress.Common;

namespace BelveVan.Core.Modules;

/// <summary>
/// Looks inside downloaded archives. Files are deflate-compressed, so a byte scan can't
/// see what a ZIP contains — the cheats that ship as archives are invisible to it. Here
/// the executables inside are enumerated, hashed and handed to the same artefact lookup
/// the other modules use, and archives that hide programs behind a password are reported
/// for what they are.
/// </summary>
public sealed class ArchiveModule : IScanModule
{
    private static readonly string[] Extensions = [".zip", ".rar", ".7z"];
    private static readonly HashSet<string> Executable =
        new(StringComparer.OrdinalIgnoreCase) { ".exe", ".dll", ".sys", ".asi" };

    // A mod pack is hundreds of MB; archives beyond this are skipped.
    private const long MaxArchiveBytes = 500L << 20;
    private const long MaxHashedEntryBytes = 64L << 20;  // larger entries aren't hashed — hashing an ISO or movie is pointless work
    private const int MaxEntries = 5000;
    private const long MaxUnpackedBytes = 512L << 20;    // the decompression-bomb limit

    public string Name => "Archives";
    public string Description => "Looking inside downloaded ZIP, RAR and 7z archives";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var user = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        string[] roots =
        [
            Path.Combine(user, "Downloads"),
            Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            Path.GetTempPath(),
        ];

        var opts = new EnumerationOptions
        {
            RecurseSubdirectories = true,
            IgnoreInaccessible = true,
            MaxRecursionDepth = context.Options.Deep ? 6 : 3
        };

        var encryptedWithPrograms = new List<(string Path, long Size)>();

        foreach (var root in roots.Where(Directory.Exists))
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", opts))
            {
                // The extension check comes before the cancellation check, so most files cost
                // nothing more than a string comparison.
                if (!Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase)) continue;
                ct.ThrowIfCancellationRequested();

                try
                {
                    var info = new FileInfo(file);
                    if (!info.Exists || info.Length > MaxArchiveBytes) continue;
                    // Cloud placeholders are skipped because opening one could start a download of
                    // the whole file.
                    if (FileSystemModule.IsCloudPlaceholder(info.Attributes)) continue;

                    run.Examined();
                    // null and false both mean nothing is added to the list; only true does.
                    if (Inspect(context, run, file, ct) is true)
                        encryptedWithPrograms.Add((file, info.Length));
                }
                catch (Exception ex) when (
                    ex is InvalidOperationException or InvalidFormatException or
                           IOException or UnauthorizedAccessException or NotSupportedException or
                           ArgumentException or System.Security.Cryptography.CryptographicException or SharpCompressException or
                           IndexOutOfRangeException)
                {
                    // Truncated, lies about its sizes, or seeks that run off the end of what it holds.
                }
            }
        }

        // Recorded once rather than per archive: downloads accumulate these and they'd drown
        // the report. Ten points, because an archive with an unknown key can't be read at all.
        if (encryptedWithPrograms.Count > 0)
        {
            run.Report(
                category: FindingCategory.AntiForensics, severity: Severity.Info,
                kind: EvidenceKind.Presence, confidence: 10,
                title: $"{encryptedWithPrograms.Count} password-protected archive(s) containing programs",
                reason: "These archives contain executables but are password-protected, so their contents " +
                    "could not be checked. Paid cheats are often shipped this way; so are some mods. " +
                    "Ask the player to open them if they matter.",
                metadata: encryptedWithPrograms.Take(30)
                    .ToDictionary(p => p.Path, p => p.Size.ToString("N0") + " bytes"),
                subject: "archives:encrypted");
        }

        return Task.CompletedTask;
    }

    /// <returns>null when the archive held nothing worth flagging; true/false when it
    /// contained programs and did/didn't need a password.</returns>
    private static bool? Inspect(ScanContext context, ModuleRun run, string file, CancellationToken ct)
    {
        using var archive = ArchiveFactory.OpenArchive(file);

        bool encryptedProgram = false;
        var type = Path.GetExtension(file).TrimStart('.').ToUpperInvariant();

        // Keys only from this first pass: hashing someone's movie-pack zip would be
        // thousands of pointless reads. Actual program files are hashed below.
        var toInspect = new HashSet<string>(StringComparer.Ordinal);

        foreach (var entry in archive.Entries.Take(MaxEntries))
        {
            if (entry.IsDirectory || entry.Key is null) continue;

            // Entry keys use forward slashes. Turning them into backslashes under the archive path
            // gives a path shaped like a loose file, for example
            // "C:\Users\x\Downloads\a.zip\bin\tool.exe".
            var virtualPath = Path.Combine(file, entry.Key.Replace('/', '\\'));
            var evidence = new Dictionary<string, string>
            {
                ["archive"] = file,
                ["entry"] = entry.Key,
                ["entrySize"] = entry.Size.ToString(),
            };

            // An archived binary has the same identity as the loose one — the same vendor
            // can ship a cheat as a downloaded .zip or as an installed .exe.
            if (context.MatchArtifact(run, virtualPath, $"{type} archive", EvidenceKind.Presence,
                    entry.LastModifiedTime?.ToUniversalTime(), evidence) is not null)
                return false;

            if (!Executable.Contains(Path.GetExtension(entry.Key))) continue;

            // An encrypted program can't be hashed without its key. It only marks the archive, and
            // the loop goes on so that a key match on a later entry can still return false.
            if (entry.IsEncrypted) { encryptedProgram = true; continue; }
            var size = entry.Size;
            // Entries that report a size of zero or less are never hashed. Only their key was
            // matched in the first pass.
            if (size > 0 && size <= MaxHashedEntryBytes) toInspect.Add(entry.Key);
        }

        // Without HashAllExecutables nothing is decompressed; only the entry names were checked.
        if (toInspect.Count == 0 || !context.Options.HashAllExecutables)
            return encryptedProgram;

        // Solid archives (most .7z, some .rar) decode front to back: reading entry N alone
        // costs entries 1..N-1, so per-entry seeking is quadratic. Enumerate once, in order.
        var buffer = new byte[64 * 1024];
        long unpacked = 0;

        bool Hashed(IEntry entry, Stream stream)
        {
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            long read = 0;
            int n;
            while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                read += n;
                // The unpacked total is shared by every entry in this archive, so many medium
                // entries still stop at 512 MB between them.
                unpacked += n;
                // Returning false drops this entry's hash. The shared unpacked total also stops
                // the solid loop, because its condition checks it before the next entry.
                if (read > MaxHashedEntryBytes || unpacked > MaxUnpackedBytes) return false;
                sha.AppendData(buffer, 0, n);
            }

            var entryHash = Convert.ToHexString(sha.GetHashAndReset()).ToLowerInvariant();
            var path = Path.Combine(file, entry.Key!.Replace('/', '\\'));
            var evidence = new Dictionary<string, string>
            {
                ["archive"] = file,
                ["entry"] = entry.Key,
                ["entrySha256"] = entryHash,
            };

            return context.MatchArtifact(run, path, $"{type} archive", EvidenceKind.Presence,
                entry.LastModifiedTime?.ToUniversalTime(), evidence, knownSha256: entryHash) is not null;
        }

        // Solid archives and every 7z are read through one forward-only pass, so entries are
        // decoded in order instead of by seeking; zip and non-solid rar take the per-entry branch.
        if (archive.IsSolid || archive.Type == ArchiveType.SevenZip)
        {
            using var reader = archive.ExtractAllEntries();
            int seen = 0;
            // The entry cap counts every entry the reader passes, including skipped ones, so a
            // solid archive stops after the same 5000 entries the first pass looked at.
            while (reader.MoveToNextEntry() && ++seen <= MaxEntries && unpacked <= MaxUnpackedBytes)
            {
                ct.ThrowIfCancellationRequested();
                // Keys are compared ordinally, just as they were stored in the first pass, so an
                // entry is hashed only when its key is spelled exactly the same.
                if (reader.Entry.Key is not { } key || !toInspect.Contains(key)) continue;
                using var stream = reader.OpenEntryStream();
                // The first hash match ends the archive, which avoids further decompression.
                if (Hashed(reader.Entry, stream)) return false;
            }
        }
        else
        {
            foreach (var entry in archive.Entries)
            {
                ct.ThrowIfCancellationRequested();
                if (entry.Key is not { } key || !toInspect.Contains(key)) continue;
                using var stream = entry.OpenEntryStream();
                if (Hashed(entry, stream)) return false;
            }
        }

        return encryptedProgram;
    }
}
