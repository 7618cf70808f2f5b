using System.Text.RegularExpressions;
using BelveVan.Shared;

namespace BelveVan.Core.Detection;

/// <summary>The YARA subset the bundled rules are written in -- see <see cref="YaraLite"/>.</summary>
public sealed class YaraRule
{
    public string Name { get; init; } = "";
    public Dictionary<string, string> Meta { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal List<YaraString> Strings { get; } = [];
    internal Func<YaraEval, bool> Condition { get; set; } = _ => false;

    public Severity Severity => Enum.TryParse(Meta.GetValueOrDefault("severity"), true, out Severity s) ? s : Severity.Medium;
    public int Confidence => int.TryParse(Meta.GetValueOrDefault("confidence"), out int c) ? Math.Clamp(c, 0, 100) : 60;
    public string Description => Meta.GetValueOrDefault("description") ?? Meta.GetValueOrDefault("name") ?? Name;

    /// <summary>
    /// True when the condition depends on where in the image a string turned up.
    /// </summary>
    public bool UsesFileLayout { get; internal set; }
}

public sealed record YaraMatch(YaraRule Rule, IReadOnlyList<string> Strings);

internal sealed class YaraString
{
    public string Id = "";
    public bool NoCase, FullWord;
    public List<byte[]> Literals = []; // ASCII form first, then UTF-16LE where `wide` is set
    public byte[]? HexValues, HexMasks; // `{ AB ?? CD }`: hay[at+i] & mask[i] == value[i]
    public Regex? Regex;

    /// <summary>Occurrences, stopping at <paramref name="limit"/>.</summary>
    public int Count(YaraData data, int limit)
    {
        int n = 0;
        if (Regex is not null)
        {
            // The loop stops at the limit or when the time budget runs out, so the count can be a
            // lower bound.
            try { for (Match m = Regex.Match(data.Latin1); m.Success && n < limit && !data.Expired(); m = m.NextMatch()) n++; }
            catch (RegexMatchTimeoutException) { data.Interrupted = true; } // a pathological pattern must not hang the scanner
            return n;
        }
        if (HexValues is not null) return CountHex(data, limit);
        // NoCase needles are matched against the lowercased copy, so they must themselves be
        // lowercase.
        ReadOnlySpan<byte> hay = NoCase ? data.Lower : data.Span;
        foreach (byte[] needle in Literals)
        {
            // A needle ending in a zero byte is taken as UTF-16, so the character before a hit is
            // two bytes back.
            int step = needle.Length > 1 && needle[^1] == 0 ? 2 : 1; // fullword alignment of UTF-16 hits
            int at = 0;
            while (n < limit && at <= hay.Length - needle.Length && !data.Expired())
            {
                int idx = hay[at..].IndexOf(needle);
                if (idx < 0) break;
                int pos = at + idx;
                if (!FullWord || IsWordBoundary(hay, pos, needle.Length, step)) n++;
                // Advancing one byte past the hit start lets overlapping occurrences each count,
                // e.g. "aa" twice in "aaa".
                at = pos + 1;
            }
        }
        return n;
    }

    private static bool IsWordBoundary(ReadOnlySpan<byte> hay, int at, int length, int step)
    {
        static bool Alnum(byte b) => b is >= (byte)'0' and <= (byte)'9' or >= (byte)'a' and <= (byte)'z' or >= (byte)'A' and <= (byte)'Z';
        // Both ends count as boundaries at the image edges; only ASCII letters and digits break a
        // word.
        return (at < step || !Alnum(hay[at - step])) && (at + length >= hay.Length || !Alnum(hay[at + length]));
    }

    /// <summary>
    /// Wildcard patterns verified around an anchor: the longest run of concrete bytes
    /// doubles as the scan filter (Span.IndexOf is vectorised), and each position it
    /// finds is held against the masks before counting.
    /// </summary>
    private int CountHex(YaraData data, int limit)
    {
        ReadOnlySpan<byte> hay = data.Span;
        byte[] v = HexValues!, m = HexMasks!;
        // With no fully fixed byte, anchorLen stays 0 and every offset is tried.
        int anchor = 0, anchorLen = 0;
        for (int i = 0; i < v.Length;)
        {
            if (m[i] != 0xFF) { i++; continue; }
            int j = i; while (j < v.Length && m[j] == 0xFF) j++;
            // Strict greater-than keeps the earliest run on ties, e.g. runs of 3 at 0 and 5 pick
            // offset 0.
            if (j - i > anchorLen) { anchor = i; anchorLen = j - i; }
            i = j;
        }
        int n = 0;
        if (anchorLen == 0)
        {
            for (int at = 0; at <= hay.Length - v.Length && n < limit; at++)
            {
                // The clock is read once every 65,536 offsets to keep the brute-force loop cheap.
                if ((at & 0xFFFF) == 0 && data.Expired()) break;
                if (HexAt(hay, at)) n++;
            }
            return n;
        }
        ReadOnlySpan<byte> needle = v.AsSpan(anchor, anchorLen);
        // Searching from the anchor offset skips hits whose pattern start would fall before byte
        // 0.
        int from = anchor;
        while (n < limit && from <= hay.Length - anchorLen && !data.Expired())
        {
            int idx = hay[from..].IndexOf(needle);
            if (idx < 0) break;
            int at = from + idx - anchor; // pattern start implied by this anchor hit
            // A hit near the end can imply a pattern running past the image and is rejected.
            if (at >= 0 && at + v.Length <= hay.Length && HexAt(hay, at)) n++;
            from += idx + 1;
        }
        return n;
    }

    private bool HexAt(ReadOnlySpan<byte> hay, int at)
    {
        for (int i = 0; i < HexValues!.Length; i++)
            if ((hay[at + i] & HexMasks![i]) != HexValues[i]) return false;
        return true;
    }
}

/// <summary>Shared per-image state: lowercased copies are made once per rule set, not per string.</summary>
internal sealed class YaraData
{
    private byte[]? _lower;
    private string? _latin1;
    private readonly long _deadline; // Environment.TickCount64

    public YaraData(byte[] bytes, int length, TimeSpan budget)
    { Bytes = bytes; Length = length; _deadline = Environment.TickCount64 + (long)budget.TotalMilliseconds; }

    public byte[] Bytes { get; }
    public int Length { get; }
    public ReadOnlySpan<byte> Span => Bytes.AsSpan(0, Length);
    public byte[] Lower => _lower ??= LowerAscii(Span);

    /// <summary>Byte-per-char view for regex matching (.NET has no bytes-regex type).</summary>
    public string Latin1 => _latin1 ??= System.Text.Encoding.Latin1.GetString(Bytes, 0, Length);

    // Two stops, kept apart: TimedOut is set once the time budget has run out,
    // Interrupted when a regex match timed out.
    public bool TimedOut { get; set; }
    public bool Interrupted { get; set; }
    /// <summary>
    /// Once the deadline passes, TimedOut latches and later calls skip reading the clock.
    /// </summary>
    public bool Expired() => TimedOut || (TimedOut = Environment.TickCount64 >= _deadline);

    public static byte[] LowerAscii(ReadOnlySpan<byte> bytes)
    {
        byte[] b = bytes.ToArray();
        // Only A-Z are shifted by 32; other bytes, including non-ASCII, stay as they are.
        for (int i = 0; i < b.Length; i++) if (b[i] is >= (byte)'A' and <= (byte)'Z') b[i] += 32;
        return b;
    }
}

/// <summary>Evaluation context for one rule against one image.</summary>
internal sealed class YaraEval
{
    private readonly YaraRule _rule;
    public YaraData Data { get; }
    // id -> (count, limit it was counted to): counting can stop early, and a later,
    // higher limit has to recount rather than trust the short one.
    private readonly Dictionary<string, (int Count, int Limit)> _counts = new(StringComparer.Ordinal);

    public YaraEval(YaraRule rule, YaraData data) { _rule = rule; Data = data; }

    public int Count(string id, int limit = 1)
    {
        // A limit of zero or less becomes 1, so a call always answers whether the string occurs.
        limit = Math.Max(limit, 1);
        // A cached count stands when it fell short of its own limit, meaning it is complete, or
        // was counted to at least this limit.
        if (_counts.TryGetValue(id, out var hit) && (hit.Count < hit.Limit || hit.Limit >= limit)) return hit.Count;
        YaraString? s = _rule.Strings.FirstOrDefault(x => x.Id == id);
        // An unknown id counts as zero and is cached like any other.
        int n = s?.Count(Data, limit) ?? 0;
        _counts[id] = (n, limit);
        return n;
    }

    public IEnumerable<string> Ids(string? prefix) =>
        _rule.Strings.Select(s => s.Id).Where(id => prefix is null || id.StartsWith(prefix, StringComparison.Ordinal));

    /// <summary>
    /// Only ids counted during evaluation appear, so strings the condition never consulted are not
    /// listed.
    /// </summary>
    public IReadOnlyList<string> Matched => _counts.Where(kv => kv.Value.Count > 0).Select(kv => kv.Key).ToList();
}
