/*
 * Scans user folders, the game folder and fixed NTFS drive roots for files that carry named
 * alternate data streams, and reports streams whose bodies are Win32 programs. RunAsync takes
 * (root, depth) pairs from Roots and walks each one with Walk. It skips files already seen under
 * an overlapping root and lists each file's streams with the FindFirstStreamW/FindNextStreamW
 * calls in Streams. Any stream not filtered out as benign goes to InspectStream, which checks for
 * the MZ header and then tries SHA-256, YARA and content-string matching in that order, falling
 * back to a generic finding. Non-program streams of at least 512 KiB collect in a list that
 * RunAsync reports as one low-severity lead, after the walk ends or the file budget runs out.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Looks for programs hidden inside the alternate data streams of ordinary files
/// (e.g. <c>readme.txt:hidden.exe</c>).
/// Alternate data streams are an NTFS feature Explorer never shows; they are a
/// classic way to hide a loader next to a harmless-looking file.
///
/// Bounded: it walks the folders a cheat is delivered to (and fixed-disk roots
/// at shallow depth), caps the number of files examined, and reads a stream's
/// body only when its header is a Win32 program. Beyond that it reports large
/// hidden streams as leads for staff to inspect.
/// </summary>
public sealed class AlternateStreamsModule : IScanModule
{
    public string Name => "HiddenStreams";
    public string Description => "Looking for programs hidden in NTFS alternate data streams";
    /// <summary>
    /// Streams are enumerated and opened with ordinary read access, so the module runs without
    /// elevation.
    /// </summary>
    public bool RequiresElevation => false;

    /// <summary>Streams Windows and tooling put on ordinary files (Mark of the Web, thumbnails, cloud metadata).</summary>
    private static readonly HashSet<string> BenignStreams = new(StringComparer.OrdinalIgnoreCase)
    {
        "Zone.Identifier", "SmartScreen", "Zone.Identifier:$DATA", "encryptable",
        "favicon", "ms-properties", "OECustomProperty", "com.dropbox.attributes", "com.dropbox.attrs",
        "AFP_AfpInfo", "AFP_Resource", "Win32App_1", "TaskHistory", "KAVICHS",
        "{4c8cc155-6c1e-11d1-8e41-00c04fb9386d}", "WofCompressedData", "$CmdTcID", "$CmdZnID",
        "TemporaryFileLabels", "LabelDefinitions", "MBAM.Zone.Identifier", "user.DosAttrib",
        "com.apple.lastuseddate#PS", "com.apple.quarantine", "AppleDouble", "Thumbs.db",
        "SummaryInformation", "DocumentSummaryInformation",
    };

    /// <summary>
    /// This is the INVALID_HANDLE_VALUE sentinel that FindFirstStreamW returns when it finds no
    /// stream or fails.
    /// </summary>
    private static readonly IntPtr InvalidHandle = new(-1);

    /// <summary>Streams at least this large that are not programs are still reported as leads.</summary>
    private const long LargeStreamBytes = 512 * 1024;

    /// <summary>Largest stream body read for SHA-256/YARA matching.</summary>
    private const long MaxReadBytes = 40L * 1024 * 1024;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var inspected = 0;
        // The budget never drops below 20,000 files, so MaxFiles = 5,000 still allows 20,000 files
        // while MaxFiles = 50,000 allows 50,000.
        var budget = Math.Max(20_000, context.Options.MaxFiles);
        var leads = new List<(string Stream, long Size, string Reason)>();
        // Roots can overlap, since a user folder may also be reached from a drive root. The
        // case-insensitive set keeps a file from being inspected or reported twice.
        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (root, maxDepth) in Roots(context))
        {
            if (!Directory.Exists(root)) continue;
            foreach (var file in Walk(root, maxDepth, ct))
            {
                if (!seenFiles.Add(file)) continue;
                // The counter is incremented before the check, so exactly budget files are
                // examined and the file numbered budget + 1 stops the scan.
                if (++inspected > budget)
                {
                    run.Partial($"Stopped after {budget} files.");
                    // The goto leaves both nested loops at once and still reports the leads
                    // gathered so far.
                    goto done;
                }
                run.Examined();

                foreach (var (stream, size) in Streams(file))
                {
                    if (BenignStreams.Contains(stream)) continue;
                    // GUID-named streams under 4,096 bytes are skipped. A 4,095-byte "{...}"
                    // stream is dropped, but a 4,096-byte one is inspected.
                    if (stream.StartsWith('{') && size < 4096) continue;
                    // The "file:stream" path is what FileStream and File.ReadAllBytes open as the
                    // stream's own body. The bare name is used for display and for the finding
                    // subject.
                    InspectStream(context, run, file, file + ":" + stream, stream, size, leads);
                }
            }
        }

        done:
        if (leads.Count > 0)
        {
            // The title counts every lead, but only the first 20 are listed in the metadata.
            run.Report(FindingCategory.Persistence, Severity.Low, EvidenceKind.Presence, 20,
                $"{leads.Count} large hidden data stream(s)",
                "Files carry large alternate data streams that Explorer does not show. Some backup and sync tools store data this way; they are listed so staff can see what is attached where.",
                metadata: new Dictionary<string, string>
                {
                    ["source"] = "NTFS streams",
                    ["streams"] = string.Join('\n', leads.Take(20).Select(s => $"{s.Stream}  ({s.Size:N0} bytes, {s.Reason})")),
                }, subject: "ads-large");
        }
        return Task.CompletedTask;
    }

    /// <summary>If the stream body is a Win32 program, treat it like any other hidden payload.</summary>
    private static void InspectStream(ScanContext context, ModuleRun run, string host, string stream, string name,
        long size, List<(string Stream, long Size, string Reason)> suspicious)
    {
        // Peek at just the first two bytes without reading the whole stream.
        var headerIsProgram = false;
        try
        {
            // FileShare.ReadWrite lets the check open streams that another process holds open for
            // writing.
            using var peek = new FileStream(stream, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var magic = new byte[2];
            // Read can return fewer than two bytes, so an empty or one-byte stream counts as not a
            // program.
            headerIsProgram = peek.Read(magic, 0, 2) == 2 && magic[0] == (byte)'M' && magic[1] == (byte)'Z';
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { return; }

        // Every finding from this stream is timestamped with the host file's last write time in
        // UTC.
        var hostTime = new DateTimeOffset(File.GetLastWriteTimeUtc(host), TimeSpan.Zero);
        var metadata = new Dictionary<string, string> { ["source"] = "NTFS stream", ["hostFile"] = host, ["stream"] = name, ["size"] = size.ToString() };

        if (!headerIsProgram)
        {
            // Non-program streams of 524,288 bytes or more become leads. Smaller ones are dropped
            // without a report.
            if (size >= LargeStreamBytes) suspicious.Add((stream, size, "not a program"));
            return;
        }

        string? sha256 = null;
        // Streams over 40 MiB are never read, so they skip all matching and reach the generic
        // finding with a null SHA-256.
        if (size <= MaxReadBytes)
        {
            try
            {
                var bytes = File.ReadAllBytes(stream);   // the stream path reads the stream's own body
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
                // A hash match reports at Critical with confidence raised to at least 90, then
                // returns so that no weaker finding follows.
                var indicator = context.Database.MatchHash(sha256);
                if (indicator is not null)
                {
                    metadata["matchedOn"] = "SHA-256";
                    run.Report(new Finding
                    {
                        Category = FindingCategory.KnownCheatArtifact, Severity = Severity.Critical, Kind = EvidenceKind.Presence,
                        Confidence = Math.Max(90, indicator.Confidence),
                        Title = $"{indicator.Name} hidden in a data stream of {Path.GetFileName(host)}",
                        Reason = $"\"{stream}\" is a program hidden inside \"{Path.GetFileName(host)}\" and its SHA-256 is listed for {indicator.Name}.",
                        ArtifactPath = stream, Sha256 = sha256, IndicatorId = indicator.Id, Timestamp = hostTime,
                        Subject = PathUtil.FileNameKey(name), Metadata = metadata,
                    });
                    return;
                }
                // YARA runs only when content scanning is enabled. A positive count means it has
                // already reported, so this method stops.
                if (context.Options.ContentScan && YaraReporting.ScanAndReport(context, run, bytes, stream,
                        "hidden data stream", EvidenceKind.Presence, hostTime, metadata, sha256) > 0)
                {
                    return;
                }
                // Strings inside the hidden program identify the cheat even when the
                // analyst only has sample lists of strings, not hashes.
                var needles = FileSystemModule.ContentNeedles(context);
                // With no content needles configured, string matching is skipped and the generic
                // finding follows.
                if (needles.Count > 0)
                {
                    var fileMatch = context.Database.MatchContent(FileSystemModule.ScanContent(bytes, needles));
                    if (fileMatch is not null)
                    {
                        metadata["matchedOn"] = "content strings";
                        metadata["matchedStrings"] = fileMatch.MatchedValue;
                        // Severity is raised to at least High and confidence to at least 75,
                        // whatever the indicator itself specifies.
                        run.Report(new Finding
                        {
                            Category = FindingCategory.KnownCheatArtifact,
                            Severity = fileMatch.Indicator.Severity < Severity.High ? Severity.High : fileMatch.Indicator.Severity,
                            Kind = EvidenceKind.Presence,
                            Confidence = Math.Max(fileMatch.Indicator.Confidence, 75),
                            Title = $"{fileMatch.Indicator.Name} hidden in a data stream of {Path.GetFileName(host)}",
                            Reason = $"\"{stream}\" is a program hidden inside \"{Path.GetFileName(host)}\" and contains strings that identify {fileMatch.Indicator.Name} ({fileMatch.MatchedValue}).",
                            ArtifactPath = stream, Sha256 = sha256, IndicatorId = fileMatch.Indicator.Id, Timestamp = hostTime,
                            Subject = PathUtil.FileNameKey(name), Metadata = metadata,
                        });
                        return;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException) { }
        }

        // This is reached when no matcher hit, when the stream was too large to read, or when
        // reading failed after the header check passed.
        run.Report(new Finding
        {
            Category = FindingCategory.KnownCheatArtifact, Severity = Severity.High, Kind = EvidenceKind.Presence, Confidence = 60,
            Title = $"Program hidden in a data stream of {Path.GetFileName(host)}",
            Reason = $"\"{Path.GetFileName(host)}\" carries a hidden Windows program in the stream \"{name}\" ({size:N0} bytes). Explorer never shows it, and " +
                     "normal software has no reason to store programs this way; it is a known trick to hide loaders inside harmless-looking files.",
            ArtifactPath = stream, Sha256 = sha256, Timestamp = hostTime,
            Subject = PathUtil.FileNameKey(name), Metadata = metadata,
        });
    }

    /// <summary>
    /// Each root comes with the deepest subfolder level Walk may descend to. User-folder depths
    /// come from ScanRoots.
    /// </summary>
    private static IEnumerable<(string Root, int MaxDepth)> Roots(ScanContext context)
    {
        // The places a cheat is delivered to and unpacked in.
        foreach (var root in ScanRoots.UserFolders(context))
            yield return root;
        // The game folder itself, since streams can hide under it.
        var gta = context.Game.GtaPath;
        // The game folder is searched two levels below its root.
        if (gta is not null) yield return (gta, 2);
        // Other fixed NTFS disks get a shallow pass (roots and top-level folders).
        foreach (var drive in DriveInfo.GetDrives())
        {
            bool include;
            // IsReady is checked first through short-circuiting, and a DriveFormat call that still
            // throws simply excludes the drive.
            try { include = drive.IsReady && drive.DriveType == DriveType.Fixed && drive.DriveFormat == "NTFS"; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { include = false; }
            // At depth 1, files in the drive root and in its top-level folders are scanned, but
            // nothing deeper.
            if (include) yield return (drive.RootDirectory.FullName, 1);
        }
    }

    private static IEnumerable<string> Walk(string root, int maxDepth, CancellationToken ct)
    {
        // Skipping reparse points keeps junctions and symlinks from looping or leading outside the
        // root. Recursion is off because Walk tracks depth itself.
        var options = new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint, RecurseSubdirectories = false };
        var stack = new Stack<(string Dir, int Depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (dir, depth) = stack.Pop();
            IEnumerable<string> files;
            // ToList runs the whole enumeration inside the try, so a failing directory is skipped
            // here. An iterator cannot yield from inside a try that has a catch.
            try { files = Directory.EnumerateFiles(dir, "*", options).ToList(); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }
            foreach (var f in files) yield return f;

            // With maxDepth 1, the root (depth 0) pushes its subfolders at depth 1, and those push
            // nothing because 2 > 1.
            if (depth + 1 > maxDepth) continue;
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir, "*", options))
                {
                    // node_modules trees are skipped entirely, along with everything beneath them.
                    if (Path.GetFileName(sub).Equals("node_modules", StringComparison.OrdinalIgnoreCase)) continue;
                    stack.Push((sub, depth + 1));
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>Lists (stream name, size) for a file's non-default data streams via FindFirstStreamW.</summary>
    internal static List<(string Name, long Size)> Streams(string path)
    {
        var result = new List<(string Name, long Size)>();
        // Info level 0 asks for the standard stream data layout, and flags must be 0.
        var handle = FindFirstStreamW(path, 0, out var data, 0);
        if (handle == InvalidHandle) return result; // no named streams, ERROR_HANDLE_EOF
        try
        {
            do
            {
                // Stream names look like "::$DATA" (default), ":name:$DATA".
                var name = data.cStreamName;
                // In a do-while, continue jumps to the FindNextStreamW condition, so skipping the
                // default stream still advances the loop.
                if (name == "::$DATA") continue;
                // The slice [1..^6] drops the leading colon and the six-character ":$DATA" suffix,
                // so ":hidden.exe:$DATA" becomes "hidden.exe". Stream types not ending in ":$DATA"
                // are ignored.
                if (name.EndsWith(":$DATA", StringComparison.Ordinal))
                    result.Add((name[1..^6], data.StreamSize));
            } while (FindNextStreamW(handle, out data));
        }
        finally
        {
            // The search handle is closed even if an iteration throws.
            FindClose(handle);
        }
        return result;
    }

    /// <summary>
    /// The sequential layout mirrors WIN32_FIND_STREAM_DATA: a 64-bit size followed by a
    /// fixed-length UTF-16 name buffer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct Win32FindStreamData
    {
        public long StreamSize;
        /// <summary>
        /// 296 characters is MAX_PATH (260) plus 36, the size the native struct reserves for
        /// "name:type" stream names.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 296)]
        public string cStreamName;
    }

    /// <summary>
    /// This returns the first stream and a search handle, which must be released with FindClose.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr FindFirstStreamW(string fileName, int infoLevel, out Win32FindStreamData data, int flags);

    /// <summary>
    /// This returns false when no streams remain or the call fails, which ends the do-while in
    /// Streams.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool FindNextStreamW(IntPtr handle, out Win32FindStreamData data);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FindClose(IntPtr handle);
}
