using System.IO.Enumeration;

namespace BelveVan.Core.Forensics;

/// <summary>Well-known programs: names cheats borrow, and where overlays and tools install.</summary>
public static class KnownApps
{
    // Windows and popular app names a loader takes to pass at a glance in a process list.
    private static readonly HashSet<string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        "svchost.exe", "explorer.exe", "csrss.exe", "lsass.exe", "winlogon.exe", "conhost.exe",
        "dllhost.exe", "rundll32.exe", "RuntimeBroker.exe", "taskhostw.exe",
        "Discord.exe", "steam.exe", "obs64.exe", "FiveM.exe", "NVIDIA Share.exe", "Spotify.exe",
    };

    // Install folders of overlays and capture tools that hook into the game.
    private static readonly string[] OverlayFolders =
    [
        "NVIDIA*", "AMD", "Discord*", "Steam", "obs-studio", "Overwolf", "Medal",
        "MSI Afterburner", "RivaTuner Statistics Server", "Razer*",
    ];

    /// <summary>A file name of a well-known app or Windows program, worth checking for being genuine.</summary>
    public static bool IsKnownName(string fileName) => Names.Contains(fileName);

    /// <summary>A path inside the install folder of a common overlay or capture tool.</summary>
    public static bool IsKnownOverlay(string path) => IsInInstallFolder(path, OverlayFolders);

    /// <summary>
    /// True when the folder right under Program Files (either), ProgramData or the user's AppData
    /// that holds the path matches one of the wildcard names ("NVIDIA*").
    /// </summary>
    public static bool IsInInstallFolder(string path, IEnumerable<string> wildcardFolders)
    {
        foreach (var folder in new[]
                 {
                     Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86,
                     Environment.SpecialFolder.CommonApplicationData, Environment.SpecialFolder.LocalApplicationData,
                     Environment.SpecialFolder.ApplicationData,
                 })
        {
            var root = Environment.GetFolderPath(folder).TrimEnd('\\', '/');
            if (!PathUtil.IsUnder(path, root)) continue;
            var rest = path.AsSpan(root.Length + 1);
            var end = rest.IndexOfAny('\\', '/');
            // The file itself sits directly in the root, not in an install folder.
            if (end < 0) continue;
            var name = rest[..end];
            foreach (var pattern in wildcardFolders)
                if (FileSystemName.MatchesSimpleExpression(pattern, name, ignoreCase: true)) return true;
        }
        return false;
    }
}
