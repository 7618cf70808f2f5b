/*
 * Scans the GTA V install folder and the FiveM application folder for files that match the
 * artifact database or the known-game-file rules, and reports each hit as a GameIntegrity finding
 * based only on what is on disk. RunAsync handles each install on its own. CheckGta and CheckFiveM
 * both send folders through ApplyRules and add folder-level findings for mod folders, for RPF
 * archives written after the game executable, and for recent crash dumps. SafeEnumerate and
 * SafeCount build file lists and swallow listing errors, so an unreadable folder yields no files
 * instead of stopping the module.
 */
using System.IO;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Checks GTA V and FiveM folders for loaded/patching tools.
/// Detection is based on files on disk - no process memory is ever inspected or modified.
/// </summary>
public sealed class GameIntegrityModule : IScanModule
{
    /// <summary>
    /// Files with these extensions are passed to MatchArtifact with hashFile set; the lookup
    /// ignores case, so "tool.DLL" qualifies while "readme.txt" does not.
    /// </summary>
    private static readonly HashSet<string> HashedExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".exe", ".dll", ".asi", ".sys", ".lua", ".ahk", ".bat", ".cmd", ".ps1", ".vbs", ".js" };

    public string Name => "GameIntegrity";
    public string Description => "Checking GTA V and FiveM files for injection and tampering";
    public bool RequiresElevation => false;

    /// <summary>
    /// The partial notice tests Game.FiveMPath, while the FiveM check runs on context.FiveMAppPath,
    /// so these two conditions are evaluated separately.
    /// </summary>
    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // The game install and the client install are independent (GTA V / FiveM.app), either may be missing
        if (context.Game.GtaPath is { } gta)
            CheckGta(context, run, gta, ct);

        // The FiveM folder must exist before it is checked; the GTA path gets no existence test
        // here and relies on the enumeration helpers returning nothing for a bad folder.
        if (context.FiveMAppPath is { } appDir && Directory.Exists(appDir))
            CheckFiveM(context, run, appDir, ct);

        if (context.Game.GtaPath is null && context.Game.FiveMPath is null)
            run.Partial("Neither GTA V nor FiveM was found; game integrity checks were not possible.");

        return Task.CompletedTask;
    }

    /// <summary>Apply the known-bad file rules to a folder.</summary>
    private static void ApplyRules(ScanContext context, ModuleRun run, string location, string dir, SearchOption option)
    {
        IEnumerable<string> files;
        // Any exception while setting up the listing ends this folder with no findings.
        // IgnoreInaccessible skips unreadable entries, and when recursion is requested it stops
        // four levels below dir.
        try
        {
            files = Directory.EnumerateFiles(dir, "*", new EnumerationOptions
            {
                RecurseSubdirectories = option == SearchOption.AllDirectories,
                IgnoreInaccessible = true,
                MaxRecursionDepth = 4
            });
        }
        catch { return; }

        // Each file yields at most one finding: an artifact-database match skips the name rules,
        // and the rule loop breaks after its first report.
        foreach (var path in files)
        {
            // Every enumerated file counts as examined, whether it matches or not.
            run.Examined();
            var fileName = Path.GetFileName(path);
            var info = new FileInfo(path);

            bool hash = HashedExtensions.Contains(Path.GetExtension(path));

            // Artifact database match first
            if (context.MatchArtifact(run, path, location + " folder", EvidenceKind.Presence,
                info.LastWriteTimeUtc, hashFile: hash) is not null)
                continue;

            // Fall back to the known-file rules (filename based)
            foreach (var rule in context.Database.MatchGameFile(location, fileName))
            {
                // The signature check and metadata gathering happen only after a name rule
                // matches, so files that match no rule are never opened here.
                var sig = SignatureVerifier.Verify(path);
                var data = new Dictionary<string, string>
                {
                    ["rule"] = rule.Id,
                    ["location"] = location,
                    ["signature"] = sig.State.ToString(),
                    ["signer"] = sig.Signer ?? "",
                    ["size"] = info.Length.ToString(),
                    ["created"] = info.CreationTimeUtc.ToString("u"),
                    ["modified"] = info.LastWriteTimeUtc.ToString("u"),
                };
                // Version fields are added only when PeInspector returns information; missing
                // product or original-name values are stored as empty strings.
                var version = PeInspector.VersionInfo(path);
                if (version is not null) { data["product"] = version.ProductName ?? ""; data["originalFilename"] = version.OriginalFilename ?? ""; }

                var severity = rule.Severity;
                // An unsigned or untrusted file found in any location whose name starts with
                // "FiveM" (FiveMApp, FiveMPlugins) moves up one Severity value. The bump applies
                // only strictly between Info and Critical, so an Info rule stays Info and nothing
                // goes past Critical.
                if (!sig.IsTrusted && location.StartsWith("FiveM") && severity < Severity.Critical && severity > Severity.Info)
                    severity++; // an untrusted binary loaded by the client is a stronger claim

                // Confidence is shifted by the signature state: a rule with confidence 60 reports
                // 50 for a trusted file and 70 otherwise, with no clamping here.
                run.Report(FindingCategory.GameIntegrity, severity, EvidenceKind.Presence,
                    rule.Confidence + (sig.IsTrusted ? -10 : 10),
                    $"Suspicious file in {location}: {fileName}", rule.Reason,
                    path, info.LastWriteTimeUtc, data, null, FileHasher.Sha256(path));
                break; // one finding per file
            }
        }
    }

    private static void CheckGta(ScanContext context, ModuleRun run, string gta, CancellationToken ct)
    {
        // The game root is scanned only at the top level. The mods and scripts folders below are
        // then scanned recursively under the same "GtaRoot" location, so the same rule set applies
        // to them.
        ApplyRules(context, run, "GtaRoot", gta, SearchOption.TopDirectoryOnly);

        // Classic single-player modding folders that usually indicate tampered game files
        foreach (var (folder, title, why) in new[]
        {
            ("mods", "OpenIV mods folder present", "The GTA V \"mods\" folder holds modified RPF archives (OpenIV). FiveM does not load it, but it shows game files were modded."),
            ("scripts", "ScriptHookVDotNet scripts folder present", "The \"scripts\" folder is used by ScriptHookVDotNet to load .NET scripts into single-player GTA V.")
        })
        {
            var dir = Path.Combine(gta, folder);
            if (Directory.Exists(dir))
            {
                // This is a recursive count up to six levels deep, and it returns 0 if the folder
                // cannot be listed.
                var count = SafeCount(dir);
                run.Report(FindingCategory.GameIntegrity, Severity.Low, EvidenceKind.Presence, 20, title, why,
                    dir, Directory.GetLastWriteTimeUtc(dir), new() { ["fileCount"] = count.ToString() });
                ApplyRules(context, run, "GtaRoot", dir, SearchOption.AllDirectories);
            }
        }

        // OpenIV and similar tools rewrite archives shipped by the game update: RPFs much newer than GTA5.exe
        var gtaExe = Path.Combine(gta, GameProfile.FiveM.GameExecutable);
        // Without either executable there is no baseline time for the archive comparison. The
        // method reports an Info finding and returns, which skips the RPF check.
        if (!File.Exists(gtaExe))
        {
            // No GTA5.exe: fall back to the Enhanced build's executable if present
            var alt = Path.Combine(gta, "GTA5_Enhanced.exe");
            if (File.Exists(alt))
                gtaExe = alt;
            else
            {
                run.Report(FindingCategory.GameIntegrity, Severity.Info, EvidenceKind.Presence, 10, "GTA5.exe missing from the game folder",
                    "The detected GTA V folder has no GTA5.exe (an old or partly removed install).", gta);
                return;
            }
        }

        var exeTime = File.GetLastWriteTimeUtc(gtaExe);
        var modified = new List<(string File, DateTime Modified)>();
        // The search is recursive; cancellation is checked once per archive and throws out of
        // RunAsync.
        foreach (var f in SafeEnumerate(gta, "*.rpf"))
        {
            ct.ThrowIfCancellationRequested();
            run.Examined();
            // Archives under mods are skipped because the mods-folder finding already covers them.
            if (PathUtil.IsUnder(f, Path.Combine(gta, "mods"))) continue; // covered above
            var t = File.GetLastWriteTimeUtc(f);
            // Example: if the executable was written at noon on day 0, an archive from 11:00 on
            // day 2 is ignored, and one from 13:00 on day 2 is counted.
            if (t > exeTime.AddDays(2)) modified.Add((f, t)); // allow a little clock slack
        }
        if (modified.Count > 0)
        {
            var newest = modified.Max(m => m.Modified);
            // The finding points at the newest archive; the data lists at most the 25 newest
            // files, with paths relative to the game folder.
            run.Report(FindingCategory.GameIntegrity, Severity.Low, EvidenceKind.Presence, 20,
                $"{modified.Count} game archive(s) modified after the last game update",
                $"These RPF archives were written after GTA5.exe was last updated ({exeTime:u}). Usually single-player modding tools or a \"verify game files\" repair; FiveM does not load edited GTA archives.",
                modified.OrderByDescending(m => m.Modified).First().File, newest,
                new()
                {
                    ["gta5ExeModified"] = exeTime.ToString("u"),
                    ["files"] = string.Join("; ", modified.OrderByDescending(m => m.Modified).Take(25)
                        .Select(m => $"{Path.GetRelativePath(gta, m.File)} @ {m.Modified:u}"))
                });
        }
    }

    private static void CheckFiveM(ScanContext context, ModuleRun run, string app, CancellationToken ct)
    {
        // The client root is scanned at the top level only. plugins is scanned recursively under
        // its own "FiveMPlugins" location, and mods is scanned recursively under "FiveMApp". All
        // of these start with "FiveM" and so get the severity bump for untrusted files.
        ApplyRules(context, run, "FiveMApp", app, SearchOption.TopDirectoryOnly);

        // plugins\ holds client-side plugins; anything dropped there loads automatically with the client
        var plugins = Path.Combine(app, "plugins");
        if (Directory.Exists(plugins))
            ApplyRules(context, run, "FiveMPlugins", plugins, SearchOption.AllDirectories);

        // mods\ holds client-side RPF mods (FiveM loads them: graphics packs, and on some servers prohibited
        // advantages like missing props)
        var mods = Path.Combine(app, "mods");
        if (Directory.Exists(mods))
        {
            // The reported count covers every archive, but the data names at most the first 40.
            var rpfs = SafeEnumerate(mods, "*.rpf").ToList();
            if (rpfs.Count > 0)
            {
                run.Report(FindingCategory.GameIntegrity, Severity.Low, EvidenceKind.Presence, 20,
                    $"{rpfs.Count} client-side RPF mod(s) in FiveM.app\\mods",
                    "FiveM loads RPF archives from this folder (graphics packs, sounds, and on some servers prohibited advantages such as removed props). Check server rules.",
                    mods, null, new() { ["files"] = string.Join("; ", rpfs.Take(40).Select(Path.GetFileName)) });
            }
            ApplyRules(context, run, "FiveMApp", mods, SearchOption.AllDirectories);
        }

        var crashes = Path.Combine(app, "crashes");
        if (Directory.Exists(crashes))
        {
            // Only dumps newer than context.CutoffUtc count, and at least three are needed; for
            // example, two recent dumps plus many older ones produce no finding.
            var recent = SafeEnumerate(crashes, "*.dmp").Select(f => new FileInfo(f))
                .Where(f => f.LastWriteTimeUtc > context.CutoffUtc).ToList();
            if (recent.Count >= 3)
            {
                run.Report(FindingCategory.GameIntegrity, Severity.Info, EvidenceKind.Presence, 10,
                    $"{recent.Count} FiveM crash dumps in the look-back window",
                    "Frequent crashes can accompany failed injection attempts, but are also common with unstable mods or hardware.",
                    crashes, recent.Max(d => d.LastWriteTimeUtc),
                    new() { ["latest"] = string.Join("; ", recent.OrderByDescending(d => d.LastWriteTimeUtc).Take(10).Select(d => $"{d.Name} @ {d.LastWriteTimeUtc:u}")) });
            }
        }
    }

    /// <summary>
    /// ToList runs inside the try, so errors raised while walking the tree are caught as well; on
    /// failure the caller gets an empty list. Recursion stops six levels deep.
    /// </summary>
    private static IEnumerable<string> SafeEnumerate(string dir, string pattern)
    {
        try
        {
            return Directory.EnumerateFiles(dir, pattern, new EnumerationOptions
            {
                RecurseSubdirectories = true,
                IgnoreInaccessible = true,
                MaxRecursionDepth = 6
            }).ToList();
        }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Counts all files recursively through SafeEnumerate, giving 0 when the folder cannot be
    /// listed.
    /// </summary>
    private static int SafeCount(string dir) => SafeEnumerate(dir, "*").Count();
}
