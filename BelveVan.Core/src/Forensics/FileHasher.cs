using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;

namespace BelveVan.Core.Forensics;

/// <summary>
/// Hashing a loaded binary is primarily useful to identify a *known* cheat. Hashing every DLL in the
/// system is out of scope (thousands of files), so it is restricted to files that were actually loaded
/// while the game was running, with a hard per-file cap.
/// </summary>
public static class FileHasher
{
    public const long MaxHashBytes = 200L * 1024 * 1024;

    /// <summary>Upper bound on bytes read for hashing across one run, so a machine with large
    /// DLLs inside the game directory cannot make the scan take minutes on its own.</summary>
    public const long MaxTotalBytes = 40L * 1024 * 1024 * 1024;

    /// <summary>
    /// Wall-clock bound on hashing across one run. <see cref="MaxTotalBytes"/> alone is not enough:
    /// many large DLLs on a slow disk can still keep the scan busy for a long time.
    /// </summary>
    public static readonly TimeSpan MaxTotalTime = TimeSpan.FromMinutes(8);

    /// <summary>
    /// Failures are cached as null too, so a path is attempted once per run. Keys compare
    /// case-insensitively, as Windows paths do.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string?> Cache = new(StringComparer.OrdinalIgnoreCase);
    private static long _bytesHashed;
    private static long _ticksHashing;

    /// <summary>
    /// The budget is checked before each file, so one file can overshoot it by up to MaxHashBytes.
    /// </summary>
    public static bool BudgetExhausted => Interlocked.Read(ref _bytesHashed) > MaxTotalBytes || Interlocked.Read(ref _ticksHashing) > MaxTotalTime.Ticks;

    private static readonly HashSet<string> ProgramExtensions = new(StringComparer.OrdinalIgnoreCase)
        { ".exe", ".dll", ".sys", ".asi", ".scr", ".cpl", ".ocx", ".com" };

    public static string? Sha256(string path)
    {
        return Cache.GetOrAdd(path, p =>
        {
            try
            {
                if (BudgetExhausted || PathUtil.IsNetworkPath(p)) // do not read files over the network
                {
                    return null;
                }

                FileInfo info = new(p);
                if (!info.Exists || info.Length > MaxHashBytes)
                {
                    return null;
                }

                var started = Stopwatch.GetTimestamp();
                using FileStream stream = new(p, FileMode.Open, FileAccess.Read,
                    FileShare.Read | FileShare.Write | FileShare.Delete, 64 * 1024);
                var hash = Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
                // The byte budget counts the file length taken before hashing, not the bytes
                // actually read.
                Interlocked.Add(ref _bytesHashed, info.Length);
                Interlocked.Add(ref _ticksHashing, Stopwatch.GetElapsedTime(started).Ticks);
                return hash;
            }
            catch
            {
                // Locked files and access errors are expected in a sweep.
                return null;
            }
        });
    }

    /// <summary>
    /// The budgets and cache are process-wide statics. Without this call, a second run would start
    /// with the first run's cache and exhausted budget.
    /// </summary>
    public static void Reset()
    {
        Cache.Clear();
        Interlocked.Exchange(ref _bytesHashed, 0);
        Interlocked.Exchange(ref _ticksHashing, 0);
    }

    /// <summary>Hashes of the loaded program files (bounded), for matching against a known-cheat list.</summary>
    public static List<string> ProgramHashes(int max) => Cache
        .Where(kv => kv.Value is not null && ProgramExtensions.Contains(Path.GetExtension(kv.Key)))
        .Select(kv => kv.Value!)
        .Distinct(StringComparer.Ordinal)
        .Order(StringComparer.Ordinal)
        .Take(max)
        .ToList();
}
