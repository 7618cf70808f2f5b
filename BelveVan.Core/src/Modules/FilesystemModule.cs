using System.IO;
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Looks at user folders and load-carrying file types. Cheat programs are renamed
/// and moved to user folders, so this works by content and location rather than names.
/// </summary>
public sealed class FileSystemModule : IScanModule
{
    private static readonly HashSet<string> ExecutableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".asi", ".scr", ".com",
    };

    private static readonly HashSet<string> InterestingExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".asi", ".lua", ".bat", ".cmd", ".ps1", ".ahk", ".zip", ".rar", ".7z", ".scr", ".vbs", ".rpf",
    };

    // Common decoy types used to smuggle a program inside: a "picture" that is really
    // a Windows program. Only small ones need a closer look for the PE signature.
    private static readonly HashSet<string> DisguiseExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".txt", ".log", ".dat", ".bin", ".tmp", ".mp3", ".mp4", ".pdf", ".ini", ".cfg", ".json", ".xml", ".db", ".lnk",
    };

    // Directories that are noise: system internals, package caches, dependency trees.
    private static readonly HashSet<string> SkipDirectoryNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "node_modules", ".git", "WinSxS", "Installer", "$Recycle.Bin", "System Volume Information",
        "Packages", "Cache", "Code Cache", "GPUCache", "CacheStorage", "Service Worker",
    };

    // Drive-wide pass: program files only, anywhere a person put them.
    private static readonly HashSet<string> DriveCandidateExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".asi", ".scr", ".lua", ".bat", ".cmd", ".ps1", ".ahk", ".vbs",
        ".zip", ".rar", ".7z",
    };

    // Signatured extensions worth hashing = real program files. Hashing huge game
    // assets tells us nothing and slows the whole scan down.
    private static readonly HashSet<string> HashableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".exe", ".dll", ".sys", ".asi", ".scr", ".lua", ".ahk", ".bat", ".cmd", ".ps1", ".vbs",
    };

    // Content scanning reads whole files, so it reaches only files small enough to be
    // a tool rather than a game asset. A byte signature found in a multi-GB archive is
    // almost always coincidence, and reading them costs minutes.
    private const long MaxContentScanBytes = 40L << 20;

    // PE content check is cheap (header bytes only). Anything larger than this is not
    // a disguised loader, and even games ship plenty of UPX-shaped asset blobs.
    private const long MaxDisguiseCheckBytes = 100L << 20;

    // Whole-drive hashing reads every candidate it hashes, so only program files up
    // to this size are queued for a hash lookup.
    private const long MaxDriveHashBytes = 60L << 20;

    public string Name => "FileSystem";
    public string Description => "Scanning every drive for cheat files, renamed and disguised executables";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var needles = BuildNeedles(context);
        var examined = 0;
        // Shared with the drive pass, so a file already inspected in a user folder is never
        // matched a second time there.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var capped = false;

        // 1. User folders, deep: downloads/desktop/roaming/local and their subfolders.
        foreach (var (root, depth) in ScanRoots.UserFolders(context))
        {
            if (capped) break;
            if (!Directory.Exists(root)) continue;
            foreach (var file in Walk(root, depth, ct))
            {
                if (!seen.Add(file.FullName)) continue;
                // The cap counts user-folder files only after de-duplication, so a path reached
                // from two overlapping roots uses one slot; once hit, the remaining roots are
                // skipped but the drive pass still runs.
                if (++examined > context.Options.MaxFiles)
                {
                    run.Partial($"File limit of {context.Options.MaxFiles} reached in user folders.");
                    capped = true;
                    break;
                }
                run.Examined();
                if (Forensics.KnownApps.IsKnownName(file.Name))
                    context.KnownNameFiles.Add(file.FullName);
                InspectFile(context, run, file, needles);
            }
        }

        // 2. Every fixed and removable drive. Cheats get dropped in the game's
        // own folder, on another drive, on USB, or under a folder the user picked
        // that has nothing to do with the name in the file name — so this pass is
        // by name, by shape and by content, never by where the file happens to sit.
        ScanAllDrives(context, run, seen, ct);

        return Task.CompletedTask;
    }

    private static void ScanAllDrives(ScanContext context, ModuleRun run, HashSet<string> seen, CancellationToken ct)
    {
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var hashTargets = new List<FileInfo>();
        var visited = 0;

        // Network, optical and RAM drives are left out; only ready fixed and removable drives are
        // scanned.
        foreach (var drive in DriveInfo.GetDrives().Where(d => d.IsReady && d.DriveType is DriveType.Fixed or DriveType.Removable))
        {
            ct.ThrowIfCancellationRequested();
            string root = drive.Name.TrimEnd('\\');

            // NTFS keeps one record per file, so the whole drive is indexed in
            // seconds instead of hundreds of thousands of directory reads — and a
            // file that is renamed still shows its real type inside the record.
            // Falls back to the walk outside NTFS or without elevation.
            List<string> candidates;
            string method;
            try
            {
                // Throwing here routes both non-NTFS and non-elevated runs into the same fallback
                // walk as any failure of the index read itself.
                if (!context.IsElevated || !drive.DriveFormat.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                    throw new NotSupportedException();
                candidates = VolumeIndex.FindFiles(root,
                    name => DriveCandidateExtensions.Contains(Path.GetExtension(name))
                            || KnownApps.IsKnownName(name), ct);
                method = "file index";
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // The walk is pruned at the Windows folder and cut at MaxFiles entries before
                // filtering, so on a large drive the candidate list can be short of the full set.
                candidates = Walk(drive.RootDirectory.FullName, 16, ct,
                        dir => dir.Equals(windows, StringComparison.OrdinalIgnoreCase) || PathUtil.IsUnder(dir, windows))
                    .Take(context.Options.MaxFiles)
                    .Where(f => DriveCandidateExtensions.Contains(f.Extension) || KnownApps.IsKnownName(f.Name))
                    .Select(f => f.FullName).ToList();
                method = "folder walk";
            }
            run.Note($"{root} {candidates.Count:N0} program/script/archive files ({method})");

            foreach (var path in candidates)
            {
                if (!seen.Add(path)) continue;
                // The index path has no pruning, so Windows-folder files are dropped here instead.
                if (PathUtil.IsUnder(path, windows)) continue;
                // Matches a skipped name only as a whole path segment between backslashes, so
                // "Cache" skips "\Cache\" but not "\MyCache\".
                if (SkipDirectoryNames.Any(d => path.Contains("\\" + d + "\\", StringComparison.OrdinalIgnoreCase))) continue;
                visited++;
                if (KnownApps.IsKnownName(Path.GetFileName(path)))
                    context.KnownNameFiles.Add(path);

                var knownNameHit = context.Database.MatchName(path) is not null;
                // A name hit is hashed whatever its extension; otherwise only real program files
                // are, so archives and scripts like ".zip" are name-checked only.
                if (!knownNameHit && !HashableExtensions.Contains(Path.GetExtension(path))) continue;
                FileInfo info;
                try
                {
                    info = new FileInfo(path);
                    // Cloud-only placeholder (OneDrive): no bytes local to scan, and
                    // indexing one would pull the file down.
                    if (!info.Exists || IsCloudPlaceholder(info.Attributes))
                        continue;
                }
                catch { continue; }

                if (knownNameHit)
                {
                    // A known tool name justifies hashing even a large file.
                    TryMatch(context, run, path);
                    continue;
                }

                // A zero-byte stub matches nothing, and a rarely-started tool
                // ("dumper.exe", a month old) is the entire point of this pass —
                // the recency cut below is only for the install folders whose
                // hundreds of drivers and launchers would otherwise flood the few
                // hash slots.
                if (info.Length == 0 || info.Length > MaxDriveHashBytes) continue;
                // Outside install folders age does not matter; inside them only files written
                // after the look-back cutoff compete for hash slots.
                if (IsInstallLocation(path) && info.LastWriteTimeUtc < context.CutoffUtc.UtcDateTime)
                    continue;
                hashTargets.Add(info);
            }
        }

        run.Examined(visited);

        // Hash the newest-modified program files and only those: a tool placed
        // during or just before the session has, by then, a fresh date.
        var cap = context.Options.MaxDriveHashes;
        // Newest first, so with a cap of 500 and 2,000 queued files the 500 most recently written
        // are hashed and the other 1,500 are reported as not hashed.
        var ordered = hashTargets.OrderByDescending(f => f.LastWriteTimeUtc).ToList();
        foreach (var info in ordered.Take(cap))
        {
            ct.ThrowIfCancellationRequested();
            TryMatch(context, run, info.FullName);
        }
        if (ordered.Count > cap)
            run.Partial($"Hashed the {cap:N0} newest of {ordered.Count:N0} program files outside install folders; older ones were name-checked only.");
        else run.Note($"hashed {ordered.Count:N0} program files across all drives");
    }

    /// <summary>
    /// IO and access errors drop the file without a finding; any other exception propagates to the
    /// caller.
    /// </summary>
    private static void TryMatch(ScanContext context, ModuleRun run, string path)
    {
        try
        {
            var info = new FileInfo(path);
            // Passing no hash lets the matcher compute one itself.
            _ = context.MatchArtifact(run, path, "file on " + Path.GetPathRoot(path)?.TrimEnd('\\'),
                EvidenceKind.Presence, new DateTimeOffset(info.LastWriteTimeUtc, TimeSpan.Zero),
                new Dictionary<string, string>
                {
                    ["size"] = info.Length.ToString(),
                    ["modified"] = info.LastWriteTimeUtc.ToString("u"),
                    ["created"] = info.CreationTimeUtc.ToString("u"),
                }, knownSha256: null);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Program Files, Steam/Epic libraries and other places where files legitimately
    /// arrive by updater or installer years ago — the old ones are skipped. A drop in
    /// one of these is brand new by definition, so recency cannot hide it.
    /// </summary>
    private static bool IsInstallLocation(string path)
        => PathUtil.IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles))
           || PathUtil.IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86))
           || path.Contains("\\Program Files\\", StringComparison.OrdinalIgnoreCase)
           || path.Contains("\\Program Files (x86)\\", StringComparison.OrdinalIgnoreCase)
           || path.Contains("\\steamapps\\common\\", StringComparison.OrdinalIgnoreCase)
           || path.Contains("\\Epic Games\\", StringComparison.OrdinalIgnoreCase)
           || path.Contains("\\WindowsApps\\", StringComparison.OrdinalIgnoreCase)
           || path.Contains("\\ProgramData\\Microsoft\\", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// OneDrive "Files On-Demand": a placeholder whose bytes are still in the cloud.
    /// Touching one (hashing, scanning) makes OneDrive download it, so every scan pass
    /// must skip these — both to avoid surprise downloads and because there is nothing
    /// local to inspect yet.
    /// </summary>
    internal static bool IsCloudPlaceholder(FileAttributes attributes)
        => (attributes & FileAttributes.Offline) != 0
           || (attributes & (FileAttributes)(0x00400000 | 0x00040000)) != 0;

    /// <summary>
    /// Iterative depth-first walk with an explicit stack, so deep trees cannot overflow the call
    /// stack; unreadable directories are skipped, not fatal.
    /// </summary>
    private static IEnumerable<FileInfo> Walk(string root, int maxDepth, CancellationToken ct,
        Func<string, bool>? prune = null)
    {
        var stack = new Stack<(DirectoryInfo Dir, int Depth)>();
        stack.Push((new DirectoryInfo(root), 0));

        while (stack.Count > 0)
        {
            ct.ThrowIfCancellationRequested();
            var (dir, depth) = stack.Pop();
            IEnumerable<FileSystemInfo> children;
            try { children = dir.GetFileSystemInfos(); }
            catch { continue; }

            foreach (var child in children)
            {
                if (child is DirectoryInfo subdir)
                {
                    // Depth 0 is the root itself, so maxDepth 16 allows sixteen levels of
                    // subfolders below it.
                    if (depth + 1 > maxDepth) continue;
                    if (SkipDirectoryNames.Contains(subdir.Name)) continue;
                    // Never follow reparse points or cloud placeholders: untrusted
                    // folders (e.g. Downloads) can hide junctions that loop, and a
                    // cloud folder must not be traversed into file by file.
                    if ((subdir.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                    if (IsCloudPlaceholder(subdir.Attributes)) continue;
                    if (prune?.Invoke(subdir.FullName) == true) continue;
                    stack.Push((subdir, depth + 1));
                }
                else if (child is FileInfo file)
                {
                    if (IsCloudPlaceholder(file.Attributes)) continue;
                    yield return file;
                }
            }
        }
    }

    private static void InspectFile(
        ScanContext context,
        ModuleRun run,
        FileInfo file,
        List<(string Text, byte[] Ascii, byte[] Unicode)> needles)
    {
        var ext = file.Extension;
        var interesting = InterestingExtensions.Contains(ext);

        // Renamed executables: a small file with no/odd extension that may really be a PE.
        var looksDisguised = !interesting
                             && DisguiseExtensions.Contains(ext)
                             && file.Length is > 1024 and < MaxDisguiseCheckBytes;
        if (!interesting && !looksDisguised) return;
        // Executable extensions are trusted as PE by name; only the disguised shapes pay for
        // reading the header.
        var isPe = ExecutableExtensions.Contains(ext) || (looksDisguised && PeInspector.IsPortableExecutable(file.FullName));

        var timestamp = new DateTimeOffset(file.LastWriteTimeUtc, TimeSpan.Zero);
        var metadata = new Dictionary<string, string>
        {
            ["size"] = file.Length.ToString(),
            ["created"] = file.CreationTimeUtc.ToString("u"),
            ["modified"] = file.LastWriteTimeUtc.ToString("u"),
        };

        if (interesting || isPe)
        {
            // A file that is not a PE is only worth matching when its name is known.
            if (!isPe && context.Database.MatchName(file.FullName) is null) return;

            var matchedFinding = context.MatchArtifact(run, file.FullName, "file system", EvidenceKind.Presence, timestamp, metadata);
            // A database match ends inspection, so a matched file never also gets a disguise or
            // content finding.
            if (matchedFinding is not null) return;
        }

        if (!isPe) return;

        // A PE with a database match is already reported above. The heuristics below
        // exist to catch tools with NO match in our database — the unknown ones.
        if (looksDisguised)
        {
            // Real loaders do get stashed as ".log"/".dat" blobs, but so do harmless
            // CLI tools dropped next to their own readme. Report the exotic extensions
            // on their own evidence; for the plain shapes, only when they sit somewhere
            // a loader plausibly lives (extensionless stubs there are already a finding).
            if (ext.Length == 0 && !IsDropLocation(file.FullName)) return;

            // A hidden executable in an untouchable location (Program Files, the
            // game folder itself) is database-match territory only.
            if (!PathUtil.IsUserWritableLocation(file.FullName) && !IsDropLocation(file.FullName)) return;

            var version = PeInspector.VersionInfo(file.FullName);
            metadata["originalFilename"] = version?.OriginalFilename ?? "";
            metadata["product"] = version?.ProductName ?? "";

            var disguiseSignature = SignatureVerifier.Verify(file.FullName);
            metadata["signature"] = disguiseSignature.State.ToString();

            // A validly signed PE under an odd extension is not reported as disguised.
            if (disguiseSignature.IsTrusted) return;

            // Temp counts as a drop location too, so inTemp is tested first to lower extensionless
            // or ".tmp" PEs there to Info at confidence 10.
            bool inTemp = (ext.Length == 0 || ext.Equals(".tmp", StringComparison.OrdinalIgnoreCase))
                          && PathUtil.IsUnder(file.FullName, Path.GetTempPath());
            // Outside Temp a drop location still means a likely loader; inside Temp,
            // setup programs unpack themselves this way.
            bool inDrop = IsDropLocation(file.FullName) && !inTemp;
            run.Report(
                FindingCategory.KnownCheatArtifact,
                severity: inDrop ? Severity.Medium : inTemp ? Severity.Info : Severity.Low,
                EvidenceKind.Presence,
                confidence: inDrop ? 45 : inTemp ? 10 : 20,
                "Executable disguised as \"" + (ext.Length == 0 ? "no extension" : ext) + "\"",
                "\"" + file.Name + "\" is a Windows executable (PE) but uses a non-executable extension. Hiding loaders this way is a common evasion technique" + (inTemp ? ", but setup programs also unpack themselves into the Temp folder like this, so on its own it means little." : "."),
                path: file.FullName,
                timestamp: timestamp, metadata: metadata,
                sha256: FileHasher.Sha256(file.FullName));
            return;
        }

        // Content-signature checks are scoped to the user-writable locations: a
        // YARA/byte rule carries far less confidence on its own than a hash match,
        // so running it on a legitimate system binary is a recurring source of
        // false positives.
        bool yaraScan = context.Options.ContentScan && context.Database.Yara.Count > 0;
        // Content scanning needs at least one needle or an active YARA pass, a file under 40 MB,
        // and a user-writable location.
        if (!(needles.Count > 0 || yaraScan) || file.Length >= MaxContentScanBytes
            || !PathUtil.IsUserWritableLocation(file.FullName))
            return;

        var signature = SignatureVerifier.Verify(file.FullName);
        if (signature.IsTrusted) return;

        byte[] data;
        try { data = File.ReadAllBytes(file.FullName); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        if (yaraScan)
        {
            var yaraReported = YaraReporting.ScanAndReport(context, run, data, file.FullName,
                "file content", EvidenceKind.Presence, timestamp,
                new Dictionary<string, string>(metadata) { ["signature"] = signature.State.ToString() },
                FileHasher.Sha256(file.FullName));
            // A YARA hit replaces the string search, so one file gets at most one content finding.
            if (yaraReported > 0) return;
        }

        var matched = ScanContent(data, needles);
        if (matched.Count == 0) return;

        var match = context.Database.MatchContent(matched);
        if (match is null) return;

        metadata["matchedStrings"] = match.MatchedValue;
        metadata["signature"] = signature.State.ToString();
        run.Report(new Finding
        {
            Category = FindingCategory.KnownCheatArtifact,
            Severity = match.Indicator.Severity,
            Kind = EvidenceKind.Presence,
            Confidence = Math.Max(match.Indicator.Confidence, 70),
            Title = match.Indicator.Name + " content signature",
            Reason = match.Describe() + " The strings were found inside the binary, so the match holds even if the file was renamed.",
            ArtifactPath = file.FullName,
            Sha256 = FileHasher.Sha256(file.FullName),
            IndicatorId = match.Indicator.Id,
            Timestamp = timestamp,
            Subject = PathUtil.FileNameKey(file.FullName),
            Metadata = metadata,
        });
    }

    private static bool IsDropLocation(string path)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        return PathUtil.IsUnder(path, Path.Combine(profile, "Downloads"))
               || PathUtil.IsUnder(path, Path.Combine(profile, "Desktop"))
               || PathUtil.IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments))
               || PathUtil.IsUnder(path, Path.GetTempPath())
               || Path.GetDirectoryName(path)?.Length <= 3; // a drive root
    }

    private static List<(string Text, byte[] Ascii, byte[] Unicode)> BuildNeedles(ScanContext context)
    {
        if (!context.Options.ContentScan) return [];
        return context.Database.AllContentStrings
            .Where(s => s.Length >= 4)
            .Select(s => (s, System.Text.Encoding.ASCII.GetBytes(s), System.Text.Encoding.Unicode.GetBytes(s)))
            .ToList();
    }

    /// <summary>
    /// Returns the original text of every needle found, each once, in no set order.
    /// </summary>
    internal static HashSet<string> ScanContent(ReadOnlySpan<byte> span, List<(string Text, byte[] Ascii, byte[] Unicode)> needles)
    {
        var hits = new HashSet<string>(StringComparer.Ordinal);
        foreach (var (text, ascii, unicode) in needles)
        {
            if (span.IndexOf(ascii) >= 0 || span.IndexOf(unicode) >= 0)
                hits.Add(text);
        }

        return hits;
    }

    internal static List<(string Text, byte[] Ascii, byte[] Unicode)> ContentNeedles(ScanContext context) => BuildNeedles(context);
}
