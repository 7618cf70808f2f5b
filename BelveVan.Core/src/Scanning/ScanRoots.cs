/*
 * Lazily yields folders to search, each paired with a depth number. Downloads and the desktop get
 * 8, documents and the temp folders 5 or 4, and the data folders less. The profile root gets 1.
 * The game path from context.Game is added at 6 when set. Every option extra root is added at 8.
 */
using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Shared;

namespace BelveVan.Core.Scanning;

public static class ScanRoots
{
    public static IEnumerable<(string Path, int Depth)> UserFolders(ScanContext context)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return (Path.Combine(profile, "Downloads"), 8);
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.Desktop), 8);
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), 5);
        yield return (Path.GetTempPath(), 5);
        yield return (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Temp"), 4);
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 4);
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), 3);
        yield return (Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), 2);
        yield return (profile, 1);

        if (context.Game.FiveMPath is { } fivem)
        {
            yield return (fivem, 6);
        }

        // Extra roots are yielded as given, so one that repeats an earlier folder appears twice.
        foreach (var extra in context.Options.ExtraRoots)
        {
            yield return (extra, 8);
        }
    }
}
