namespace BelveVan.Core.Forensics;

/// <summary>
/// Copies of files Windows keeps open, made into "belvevan-*" folders under the temp folder, and
/// the removal of those folders.
/// </summary>
public static class ForensicUtil
{
    private const string TempPrefix = "belvevan-";

    // Temp folders this process copied into and has not removed yet.
    private static readonly HashSet<string> Pending = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Copies a file that another process holds open (the SRUM database, logs). Throws
    /// IOException or UnauthorizedAccessException when it cannot be read.
    /// </summary>
    public static void CopyShared(string src, string dst)
    {
        Track(dst);
        using var input = new FileStream(src, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None);
        input.CopyTo(output);
    }

    /// <summary>Deletes a temp folder; one that cannot be deleted now is retried by <see cref="CleanupTemp"/>.</summary>
    public static void DeleteTemp(string dir)
    {
        var full = Path.GetFullPath(dir);
        lock (Pending)
        {
            if (TryDelete(full)) Pending.Remove(full);
            else Pending.Add(full);
        }
    }

    /// <summary>Removes the temp copies this process made and did not delete; run at the end of a scan.</summary>
    public static void CleanupTemp()
    {
        lock (Pending) Pending.RemoveWhere(TryDelete);
    }

    /// <summary>Remembers the "belvevan-*" folder directly under the temp folder that holds the copy.</summary>
    private static void Track(string dst)
    {
        var temp = Path.GetTempPath();
        var full = Path.GetFullPath(dst);
        if (!PathUtil.IsUnder(full, temp)) return;
        var top = Path.GetRelativePath(temp, full).Split(Path.DirectorySeparatorChar)[0];
        if (top.StartsWith(TempPrefix, StringComparison.OrdinalIgnoreCase))
            lock (Pending) Pending.Add(Path.Combine(temp, top));
    }

    private static bool TryDelete(string dir)
    {
        try
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }
}
