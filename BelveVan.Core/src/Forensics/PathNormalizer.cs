namespace BelveVan.Core.Forensics;

/// <summary>
/// A path read from memory: <see cref="Path"/> is a drive path where its volume is known,
/// <see cref="IsFullPath"/> is false for a bare file name.
/// </summary>
public readonly record struct NormalizedPath(string Path, bool IsFullPath, bool VolumeKnown);

/// <summary>Brings paths found in process memory into the drive-letter form the other artifacts use.</summary>
public static class PathNormalizer
{
    public static NormalizedPath Normalize(string raw)
    {
        var path = raw.Trim();
        // file:///C:/Games/x.exe
        if (path.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            path = Uri.UnescapeDataString(path[5..].TrimStart('/')).Replace('/', '\\');
        path = PathUtil.NormalizeDevicePath(path);

        if (path.Length >= 3 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] is '\\' or '/')
            return new NormalizedPath(path, true, true);
        // A UNC path names its server; \Device\… and \Volume{…}\… left by NormalizeDevicePath are
        // on a volume that has no drive letter now.
        if (path.StartsWith(@"\\", StringComparison.Ordinal)) return new NormalizedPath(path, true, true);
        if (path.StartsWith('\\')) return new NormalizedPath(path, true, false);
        return new NormalizedPath(path, false, false);
    }
}
