using System.Text;
using BelveVan.Core.Native;

namespace BelveVan.Core.Forensics;

/// <summary>
/// Path checks for paths read from Windows artifacts. They split on both '\' and '/', so they
/// give the same answers whatever system the scanner runs on.
/// </summary>
public static class PathUtil
{
    private static bool IsSeparator(char c) => c is '\\' or '/';

    /// <summary>A UNC path (\\server\share); the \\?\ and \\.\ device forms are local, except \\?\UNC\.</summary>
    public static bool IsNetworkPath(string path)
    {
        if (path.Length < 3 || !IsSeparator(path[0]) || !IsSeparator(path[1])) return false;
        if (path[2] is not ('?' or '.')) return true;
        return path.Length > 8 && path.AsSpan(4, 4).Equals("UNC\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The lowercase file name, the key findings about the same file are grouped by.</summary>
    public static string FileNameKey(string path) =>
        path[(path.LastIndexOfAny(['\\', '/']) + 1)..].ToLowerInvariant();

    /// <summary>
    /// True when the path lies beneath the folder, compared case-insensitively on whole folder
    /// names, so "C:\Games" does not contain "C:\GamesX\a". The folder itself is not beneath
    /// itself, and an empty folder contains nothing.
    /// </summary>
    public static bool IsUnder(string path, string folder)
    {
        var root = folder.AsSpan().TrimEnd(['\\', '/']);
        if (root.Length == 0 || path.Length <= root.Length + 1 || !IsSeparator(path[root.Length])) return false;
        for (var i = 0; i < root.Length; i++)
        {
            char a = path[i], b = root[i];
            if (a != b && !(IsSeparator(a) && IsSeparator(b)) && char.ToUpperInvariant(a) != char.ToUpperInvariant(b))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Places a normal user can write to without elevation: their profile, the temp folders,
    /// ProgramData and the other users' profiles.
    /// </summary>
    public static bool IsUserWritableLocation(string path)
    {
        var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        return IsUnder(path, profile)
               || IsUnder(path, Path.GetDirectoryName(profile) ?? "") // C:\Users: other profiles and Public
               || IsUnder(path, Path.GetTempPath())
               || (windows.Length > 0 && IsUnder(path, Path.Combine(windows, "Temp")))
               || IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));
    }

    /// <summary>True for paths under the Windows folder.</summary>
    public static bool IsWindowsPath(string path) =>
        IsUnder(path, Environment.GetFolderPath(Environment.SpecialFolder.Windows));

    // Known-folder IDs that UserAssist, FeatureUsage and Amcache write in place of a folder.
    private static readonly Dictionary<string, Func<string>> KnownFolders = new(StringComparer.OrdinalIgnoreCase)
    {
        ["{1AC14E77-02E7-4E5D-B744-2EB1AE5198B7}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.System),
        ["{D65231B0-B2F1-4857-A4CE-A8E7C6EA7D27}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.SystemX86),
        ["{F38BF404-1D43-42F2-9305-67DE0B28FC23}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.Windows),
        ["{905E63B6-C1BF-494E-B29C-65B732D3D21A}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        ["{6D809377-6AF0-444B-8957-A3773F02200E}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
        ["{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        ["{62AB5D82-FDC1-4DC3-A9DD-070D1D495D97}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        ["{5E6C858F-0E22-4760-9AFE-EA3317B67173}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
        ["{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        ["{3EB685DB-65F9-4CF6-A03A-E3EF65729F3D}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        ["{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
        ["{FDD39AD0-238F-46AF-ADB4-6C85480369C7}"] = () => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        ["{374DE290-123F-4565-9164-39C4925E467B}"] = () => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"),
    };

    /// <summary>
    /// Replaces a leading known-folder ID ("{7C5A40EF-…}\app.exe") with that folder; an unknown ID
    /// or one whose folder this system lacks leaves the path unchanged.
    /// </summary>
    public static string ExpandKnownFolder(string path)
    {
        // "{" + 36 characters + "}".
        if (path.Length < 38 || path[0] != '{' || path[37] != '}') return path;
        if (!KnownFolders.TryGetValue(path[..38], out var folder) || folder() is not { Length: > 0 } root) return path;
        return root.TrimEnd('\\', '/') + path[38..];
    }

    private static readonly Lazy<List<(string Device, string Drive)>> DosDevices = new(() =>
    {
        var map = new List<(string, string)>();
        if (!OperatingSystem.IsWindows()) return map;
        var target = new StringBuilder(1024);
        for (var letter = 'A'; letter <= 'Z'; letter++)
        {
            target.Clear();
            if (NativeMethods.QueryDosDevice(letter + ":", target, target.Capacity) > 0)
                map.Add((target.ToString(), letter + ":"));
        }
        return map;
    });

    /// <summary>
    /// Turns the kernel forms of a path (\Device\HarddiskVolumeN\…, \??\C:\…, \SystemRoot\…)
    /// into a drive path. A device no drive letter points at is left unchanged.
    /// </summary>
    public static string NormalizeDevicePath(string path)
    {
        if (path.StartsWith(@"\??\", StringComparison.Ordinal)) return path[4..];
        if (path.StartsWith(@"\SystemRoot\", StringComparison.OrdinalIgnoreCase))
        {
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            return windows.Length > 0 ? Path.Combine(windows, path[12..]) : path;
        }
        if (!path.StartsWith(@"\Device\", StringComparison.OrdinalIgnoreCase)) return path;
        foreach (var (device, drive) in DosDevices.Value)
            if (IsUnder(path, device)) return drive + path[device.Length..];
        return path;
    }
}
