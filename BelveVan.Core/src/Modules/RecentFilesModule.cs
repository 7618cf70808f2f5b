using Microsoft.Win32;
using BelveVan.Core.Forensics;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Modules;

/// <summary>
/// Files the user recently opened. Corroboration only - this on its own says nothing
/// beyond "a file with a suspicious name was opened".
/// </summary>
public sealed class RecentFilesModule : IScanModule
{
    public string Name => "RecentFiles";
    public string Description => "Checking recently opened files for cheat names";
    public bool RequiresElevation => false;

    public Task RunAsync(ScanContext context, ModuleRun run, CancellationToken ct)
    {
        // 1. The Recent folder: .lnk shortcuts Explorer maintains. When the shortcut's target
        //    cannot be read, the shortcut name is matched instead.
        var recent = Environment.GetFolderPath(Environment.SpecialFolder.Recent);
        if (Directory.Exists(recent))
        {
            foreach (var lnk in Directory.EnumerateFiles(recent, "*.lnk"))
            {
                ct.ThrowIfCancellationRequested();
                run.Examined();
                // If the shortcut target can't be read, the shortcut file name is matched instead.
                // For example, "tool.exe.lnk" becomes "tool.exe".
                var target = LnkParser.TargetPath(lnk) ?? Path.GetFileNameWithoutExtension(lnk);
                // The shortcut's write time stands in for when the file was opened. It is read in
                // UTC and tagged with a zero offset so it compares correctly with CutoffUtc.
                var mtime = new DateTimeOffset(File.GetLastWriteTimeUtc(lnk), TimeSpan.Zero);
                // Entries written before the scan cutoff are skipped, although they still count as
                // examined.
                if (mtime < context.CutoffUtc) continue;

                context.MatchArtifact(run, target,
                    "Recent files", EvidenceKind.Presence, mtime,
                    new Dictionary<string, string>
                    {
                        ["shortcut"] = Path.GetFileName(lnk),
                        ["note"] = "The user opened this file or folder in Explorer.",
                    });
            }
        }

        // 2. The RecentDocs registry MRU.
        using var key = Reg.Open(RegistryHive.CurrentUser,
            @"Software\Microsoft\Windows\CurrentVersion\Explorer\RecentDocs");
        // Without RecentDocs only the Recent folder results stand. This early return is the normal
        // exit in that case.
        if (key is null) return Task.CompletedTask;

        // The RecentDocs key itself holds entries too, besides one subkey per extension.
        ScanRecentDocs(context, run, key, extension: "");
        foreach (var ext in key.GetSubKeyNames())
        {
            using var sub = key.OpenSubKey(ext);
            if (sub is null) continue;
            ScanRecentDocs(context, run, sub, ext);
        }
        return Task.CompletedTask;
    }

    private static void ScanRecentDocs(ScanContext context, ModuleRun run, RegistryKey key, string extension)
    {
        // Values are named "0","1",... plus MRUListEx holding the order. We only care about
        // the entries, which start with a UTF-16 name.
        foreach (var value in key.GetValueNames())
        {
            if (value == "MRUListEx") continue;
            // Only binary values are entries; any other value type is skipped without being
            // counted.
            if (key.GetValue(value) is not byte[] bytes) continue;
            run.Examined();
            // Each entry is a UTF-16 name followed by a NUL and other binary data. Only the text
            // before the first NUL is kept, so bytes for "a.exe\0" followed by extra data decode
            // to "a.exe".
            var decoded = System.Text.Encoding.Unicode.GetString(bytes).Split('\0')[0];
            // The MRU values carry no per-entry timestamp, so no time is passed and the cutoff
            // does not apply here.
            context.MatchArtifact(run, decoded, "RecentDocs", EvidenceKind.Presence,
                timestamp: null,
                metadata: new Dictionary<string, string> { ["extensionKey"] = extension });
        }
    }
}
