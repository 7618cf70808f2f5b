using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Jump lists: the recent and pinned items Windows keeps per program for the taskbar and the
/// Start menu. Automatic ones are compound files holding one shell link per stream (plus the
/// DestList index); custom ones, written by the program itself, hold shell links one after
/// another. Each link target is matched like a shortcut in the Recent folder.
/// </summary>
public sealed class JumpListModule : IScanModule
{
    /// <summary>The header size and shell link class id every shell link starts with.</summary>
    private static readonly byte[] LinkHeader =
        [0x4C, 0, 0, 0, 0x01, 0x14, 0x02, 0, 0, 0, 0, 0, 0xC0, 0, 0, 0, 0, 0, 0, 0x46];

    public string Name => "JumpLists";
    public string Description => "Checking jump lists for recently opened cheat files";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        var recent = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "Microsoft", "Windows", "Recent");
        var found = 0;
        var malformed = 0;
        foreach (var (folder, pattern, custom) in new[]
                 {
                     ("AutomaticDestinations", "*.automaticDestinations-ms", false),
                     ("CustomDestinations", "*.customDestinations-ms", true),
                 })
        {
            var dir = Path.Combine(recent, folder);
            if (!Directory.Exists(dir)) continue;
            foreach (var file in Directory.EnumerateFiles(dir, pattern))
            {
                ct.ThrowIfCancellationRequested();
                run.Examined();
                found++;
                // A jump list is rewritten whenever an item is added, so its write time is when
                // the newest item was opened. Lists written before the cutoff are skipped.
                var written = new DateTimeOffset(File.GetLastWriteTimeUtc(file), TimeSpan.Zero);
                if (written < context.CutoffUtc) continue;

                List<string> targets;
                try
                {
                    var data = ReadShared(file);
                    targets = custom ? CustomTargets(data) : AutomaticTargets(data);
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    run.Partial($"{Path.GetFileName(file)} could not be read ({e.Message}).");
                    continue;
                }
                // CompoundFile throws these on a damaged or foreign file.
                catch (Exception e) when (e is InvalidDataException or ArgumentException
                                              or IndexOutOfRangeException or OverflowException)
                {
                    malformed++;
                    continue;
                }

                foreach (var target in targets)
                    context.MatchArtifact(run, target, "Jump list", EvidenceKind.Presence, written,
                        new Dictionary<string, string> { ["jumpList"] = Path.GetFileName(file) });
            }
        }

        if (found == 0)
            run.Note("No jump lists found (never used, or cleared).");
        if (malformed > 0)
            run.Note($"{malformed} jump list(s) were not in the expected format and were skipped.");
        return Task.CompletedTask;
    }

    /// <summary>Every stream of an automatic jump list except DestList is one shell link.</summary>
    private static List<string> AutomaticTargets(byte[] data)
    {
        var compound = new CompoundFile(data);
        var targets = new List<string>();
        foreach (var (name, _, _) in compound.Streams)
        {
            if (name != "DestList" && compound.Read(name) is { } link && LnkParser.TargetPath(link) is { } target)
                targets.Add(target);
        }
        return targets;
    }

    /// <summary>
    /// A custom jump list has its own headers between the links, so each link is found by the
    /// bytes it starts with. The parser reads one link and ignores what follows it.
    /// </summary>
    private static List<string> CustomTargets(byte[] data)
    {
        var targets = new List<string>();
        for (var pos = 0; pos < data.Length; pos += LinkHeader.Length)
        {
            var next = data.AsSpan(pos).IndexOf(LinkHeader);
            if (next < 0) break;
            pos += next;
            if (LnkParser.TargetPath(data.AsSpan(pos)) is { } target)
                targets.Add(target);
        }
        return targets;
    }

    /// <summary>Reads a file that Explorer may hold open.</summary>
    private static byte[] ReadShared(string file)
    {
        using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var data = new byte[stream.Length];
        stream.ReadExactly(data);
        return data;
    }
}
