/*
 * Extracts indicator material from a sample's bytes and edits the definitions JSON as text.
 * Strings pulls printable ASCII and UTF-16 runs, and CandidateStrings filters them against a
 * baseline built from system DLLs, drops noise and ranks the rest by Score. AddIndicator,
 * AddToIndicator and BumpVersion splice text at positions found by plain searches, so they depend
 * on the exact layout (key spelling, one space after colons, the gameFileRules key following the
 * indicators list) rather than parsing the JSON.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace BelveVan.Shared;

/// <summary>
/// Turns a sample file into indicator material (hashes, strings, version names) and edits the
/// definitions JSON in place.
/// </summary>
public static partial class SampleAnalyzer
{
    /// <summary>How much of an .exe is hashed for Amcache matching.</summary>
    public const int AmcacheHashLimit = 31 * 1024 * 1024;

    /// <summary>The full-file SHA-256 and a SHA-1 over the first <see cref="AmcacheHashLimit"/> bytes.</summary>
    public static (string Sha256, string Sha1) Hashes(byte[] data)
    {
        // Both digests come back as lowercase hex, 64 and 40 characters long.
        var sha256 = System.Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
        // The range copies at most the first 32,505,856 bytes; a smaller file is hashed whole, so
        // then both digests cover the same bytes.
        var amcacheInput = data[..System.Math.Min(data.Length, AmcacheHashLimit)];
        var sha1 = System.Convert.ToHexString(SHA1.HashData(amcacheInput)).ToLowerInvariant();
        return (sha256, sha1);
    }

    /// <summary>
    /// System DLL names whose strings form the baseline; Baseline skips any the machine lacks.
    /// </summary>
    static readonly string[] BaselineDlls =
    [
        "kernel32.dll", "kernelbase.dll", "ntdll.dll", "user32.dll", "ucrtbase.dll",
        "msvcp140.dll", "vcruntime140.dll", "advapi32.dll", "d3d11.dll", "ws2_32.dll",
    ];

    /// <summary>
    /// Strings that Windows components themselves contain, so they never read as evidence against
    /// anyone.
    /// </summary>
    static readonly System.Lazy<HashSet<string>> CachedBaseline = new(Baseline);

    /// <summary>
    /// Built on first access and reused; the Lazy default mode runs Baseline only once even when
    /// several threads ask together.
    /// </summary>
    public static IReadOnlySet<string> SharedBaseline => CachedBaseline.Value;

    /// <summary>
    /// Gathers every string Strings finds in the listed DLLs of the system folder, compared
    /// ordinally so case matters; with none present the set is empty and filters nothing.
    /// </summary>
    public static HashSet<string> Baseline()
    {
        var set = new HashSet<string>(System.StringComparer.Ordinal);
        var system32 = System.Environment.GetFolderPath(System.Environment.SpecialFolder.System);
        foreach (var name in BaselineDlls)
        {
            var path = System.IO.Path.Combine(system32, name);
            if (System.IO.File.Exists(path))
                set.UnionWith(Strings(System.IO.File.ReadAllBytes(path)));
        }
        return set;
    }

    /// <summary>
    /// Latin-1 maps each byte to exactly one char, so the regexes scan the raw bytes; both regexes
    /// already demand eight characters, so a min below 8 changes nothing. The iterator rescans the
    /// data each time it is enumerated.
    /// </summary>
    public static IEnumerable<string> Strings(byte[] data, int min = 8)
    {
        // ASCII strings
        var text = System.Text.Encoding.Latin1.GetString(data);
        foreach (Match m in AsciiRun().Matches(text))
            if (m.Length >= min) yield return m.Value;
        // UTF-16 strings
        foreach (Match m in Utf16Run().Matches(text))
        {
            // Dropping the zero bytes turns the UTF-16 run "c\0h\0e\0a\0t\0e\0r\0s\0" into
            // "cheaters".
            var s = m.Value.Replace("\0", "");
            if (s.Length >= min) yield return s;
        }
    }

    /// <summary>True when the text occurs in the data as UTF-8 or as UTF-16.</summary>
    public static bool Contains(byte[] data, string text)
    {
        // An empty text would otherwise match at offset 0 of any data. The match is exact and
        // case-sensitive, tried as UTF-8 and then as little-endian UTF-16.
        if (text.Length == 0) return false;
        return System.MemoryExtensions.IndexOf(data.AsSpan(), System.Text.Encoding.UTF8.GetBytes(text)) >= 0
            || System.MemoryExtensions.IndexOf(data.AsSpan(), System.Text.Encoding.Unicode.GetBytes(text)) >= 0;
    }

    public static List<string> CandidateStrings(byte[] data, IReadOnlySet<string> baseline, int take = 40)
    {
        // OrderBy is stable, so strings with equal score and length keep their discovery order,
        // ASCII runs ahead of UTF-16 ones.
        return Strings(data)
            .Distinct(System.StringComparer.Ordinal)
            .Where(s => !baseline.Contains(s) && s.Length <= 200 && !Noise().IsMatch(s))
            .OrderByDescending(Score)
            .ThenByDescending(s => s.Length)
            .Take(take)
            .ToList();
    }

    static int Score(string s)
    {
        var score = System.Math.Min(s.Length, 40) / 4;
        if (Keywords().IsMatch(s)) score += 20;
        if (s.Contains(".pdb", System.StringComparison.OrdinalIgnoreCase)) score += 15;
        if (s.StartsWith("http", System.StringComparison.OrdinalIgnoreCase) || s.Contains("discord.gg", System.StringComparison.OrdinalIgnoreCase))
            score += 12;
        // Penalize strings that look like code tables or hex dumps
        if (s.Count(char.IsLetter) < s.Length / 2) score -= 10;
        return score;
    }

    /// <summary>
    /// Printable ASCII from space to tilde; tabs and line breaks end a run.
    /// </summary>
    [GeneratedRegex(@"[\x20-\x7E]{8,}")] private static partial Regex AsciiRun();

    /// <summary>
    /// Each printable ASCII character followed by a zero byte, as UTF-16LE stores it; any other
    /// character ends the run, and a match may start at an odd offset.
    /// </summary>
    [GeneratedRegex(@"(?:[\x20-\x7E]\x00){8,}")] private static partial Regex Utf16Run();

    /// <summary>
    /// The \b boundaries need whole words, so "esp" in "response" or "aimbot" in "aimbot_x"
    /// (underscore is a word character) scores nothing; "mod ?menu" accepts "modmenu" and "mod
    /// menu".
    /// </summary>
    [GeneratedRegex(@"\b(menu|inject|cheat|aimbot|esp|wallhack|triggerbot|lua|executor|bypass|spoof|hwid|loader|fivem|cfx|citizen|mod ?menu|godmode|noclip|teleport|spawn)\b", RegexOptions.IgnoreCase)]
    private static partial Regex Keywords();

    /// <summary>
    /// The first group only has to match at the start, so "Microsoft Corporation" is dropped; the
    /// last two must span the whole string. Hex of 20 or more characters already fits the base64
    /// class, so the hex branch adds GUID punctuation and 16-19 character runs.
    /// </summary>
    [GeneratedRegex(
        // Skip toolchain scraps, runtime/import names and installer/manifest text.
        @"^(\.?[A-Za-z]{0,3}\$|_?_?(std|vc|crt|ucrt|msvc|api-ms-win)|Microsoft|Copyright|[A-Za-z]:\\Program Files|<\?xml|<assembly|<requested|</)"
        // Things that are never readable strings in compiled code:
        + @"|^[A-Za-z0-9+/=]{20,}$"                               // base64 / signatures / hashes
        + @"|^[0-9A-Fa-f\-{}]{16,}$",                             // hex, GUIDs
        RegexOptions.IgnoreCase)]
    private static partial Regex Noise();

    /// <summary>Appends a new indicator entry with empty hash and string lists to the definitions.</summary>
    public static string AddIndicator(string json, string id, string name, string family, string type, string severity, int confidence)
    {
        // Writes each value as a quoted, escaped JSON string literal.
        static string Q(string s) => JsonSerializer.Serialize(s);

        // Insert before the closing "]" of the indicators list so the file stays valid.
        var gameFileRulesIdx = json.IndexOf("\"gameFileRules\"", System.StringComparison.Ordinal);
        // A missing "gameFileRules" key or no ']' before it throws ArgumentException.
        var insertIdx = gameFileRulesIdx < 0 ? -1 : json.LastIndexOf(']', gameFileRulesIdx);
        if (insertIdx < 0) throw new System.ArgumentException("Could not find the end of the indicators list.");

        // Empty arrays let AddToIndicator fill the entry later without creating keys; confidence
        // goes in as a bare number.
        var entry =
            "    {\n" +
            $"      \"id\": {Q(id)}, \"name\": {Q(name)}, \"family\": {Q(family)}, \"type\": {Q(type)},\n" +
            $"      \"severity\": {Q(severity)}, \"confidence\": {confidence},\n" +
            "      \"sha256\": [], \"sha1\": [], \"contentStrings\": []\n" +
            "    }\n  ";

        var previousEntryEnd = json.LastIndexOf('}', insertIdx);
        if (previousEntryEnd < 0) throw new System.ArgumentException("Indicators list is empty or malformed.");

        // Text between the previous '}' and the bracket is replaced by a comma, the new entry and
        // its trailing "\n  ", which indents the closing bracket.
        return json[..(previousEntryEnd + 1)] + ",\n" + entry + json[insertIdx..];
    }

    /// <summary>
    /// Bumps the definitions version (and published date) after a catalog change. The version
    /// becomes YYYY.MM.DD.N, where N counts up for repeated bumps on the same day.
    /// </summary>
    public static string BumpVersion(string json, System.DateTime nowUtc)
    {
        // Only the first "version" key is read; without one the text returns unchanged and the
        // published date is left alone too.
        var match = System.Text.RegularExpressions.Regex.Match(json, "\"version\"\\s*:\\s*\"([^\"]*)\"");
        if (!match.Success) return json;
        // Invariant culture keeps the format fixed on any locale; the DateTime is formatted as
        // passed, with no conversion to UTC.
        var today = nowUtc.ToString("yyyy.MM.dd", System.Globalization.CultureInfo.InvariantCulture);
        var counter = 1;
        var current = match.Groups[1].Value;
        // A current value of today plus ".3" becomes ".4"; an earlier day's version, no suffix, or
        // a suffix like "3.1" that fails int parsing restarts at ".1".
        if (current.StartsWith(today + ".", System.StringComparison.Ordinal)
            && int.TryParse(current[(today.Length + 1)..], out var n))
            counter = n + 1;
        var replacement = today + "." + counter;
        // Splicing at the captured group's index changes only the value, keeping quotes and
        // spacing.
        var updated = json[..match.Groups[1].Index] + replacement + json[(match.Groups[1].Index + match.Groups[1].Length)..];
        // Searched in the updated text; only the first published value is replaced.
        var published = System.Text.RegularExpressions.Regex.Match(updated, "\"published\"\\s*:\\s*\"([^\"]*)\"");
        if (published.Success)
        {
            var date = nowUtc.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
            updated = updated[..published.Groups[1].Index] + date + updated[(published.Groups[1].Index + published.Groups[1].Length)..];
        }
        return updated;
    }

    /// <summary>Version resource strings that PE viewers show as "File Version information".</summary>
    public static List<string> VersionNames(byte[] data)
    {
        var names = new List<string>();
        foreach (var wanted in new[] { "OriginalFilename", "InternalName", "ProductName" })
        {
            // Keys sit in the resource as UTF-16LE with a null terminator; only the first
            // occurrence of each key is used.
            var key = System.Text.Encoding.Unicode.GetBytes(wanted + "\0");
            var idx = System.MemoryExtensions.IndexOf(data.AsSpan(), key);
            if (idx < 0) continue;
            var valueStart = idx + key.Length;
            while (valueStart + 1 < data.Length && data[valueStart] == 0 && data[valueStart + 1] == 0)
                valueStart += 2; // padding between key and value
            var chars = new System.Text.StringBuilder();
            // Reads little-endian UTF-16 units until a zero unit, the end of the data or 80
            // characters.
            for (var i = valueStart; i + 1 < data.Length && chars.Length < 80; i += 2)
            {
                var c = (char)(data[i] | (data[i + 1] << 8));
                if (c == 0) break;
                chars.Append(c);
            }
            var value = chars.ToString().Trim();
            // Values under 3 characters, with control characters, or repeating an earlier value
            // ignoring case are dropped, so an InternalName equal to OriginalFilename gives one
            // name.
            if (value.Length >= 3 && value.All(ch => !char.IsControl(ch)) && !names.Contains(value, System.StringComparer.OrdinalIgnoreCase))
                names.Add(value);
        }
        return names;
    }

    /// <summary>
    /// Appends new hashes/strings to an existing indicator, editing the text in place so every
    /// other field keeps exactly what the author wrote.
    /// </summary>
    public static string AddToIndicator(
        string json, string indicatorId,
        IEnumerable<string> sha256,
        IEnumerable<string> sha1,
        IEnumerable<string> contentStrings,
        IEnumerable<string>? fileNames = null)
    {
        // The closing quote in the search keeps an id from matching a longer id that starts with
        // it.
        var idPos = json.IndexOf("\"id\": \"" + indicatorId + "\"", System.StringComparison.Ordinal);
        if (idPos < 0) throw new System.ArgumentException("Indicator " + indicatorId + " not found.");

        // The block ends at the next id key, at "gameFileRules" if that comes first, or at the end
        // of the text; starting at idPos + 8 skips this entry's own key.
        var blockEnd = json.IndexOf("\"id\": \"", idPos + 8, System.StringComparison.Ordinal);
        var gameFileRulesIdx = json.IndexOf("\"gameFileRules\"", idPos, System.StringComparison.Ordinal);
        if (blockEnd < 0 || (gameFileRulesIdx >= 0 && gameFileRulesIdx < blockEnd))
            blockEnd = gameFileRulesIdx >= 0 ? gameFileRulesIdx : json.Length;

        var block = json[idPos..blockEnd];
        // Order matters when keys are missing: sha1 is created before sha256 first, then fileNames
        // before sha256, so fileNames lands between sha1 and sha256.
        block = AddToArray(block, "sha256", sha256);
        block = AddToArray(block, "sha1", sha1, insertBefore: "\"sha256\"");
        block = AddToArray(block, "contentStrings", contentStrings);
        block = AddToArray(block, "fileNames", (fileNames ?? System.Array.Empty<string>()).Select(n => n.ToLowerInvariant()), insertBefore: "\"sha256\"");
        return json[..idPos] + block + json[blockEnd..];
    }

    static string AddToArray(string block, string key, IEnumerable<string> values, string? insertBefore = null)
    {
        // If no non-blank values remain the block returns untouched, so a missing key only throws
        // when there is something to add.
        var incoming = values.Where(v => !string.IsNullOrWhiteSpace(v)).ToList();
        if (incoming.Count == 0) return block;

        var keyIdx = block.IndexOf("\"" + key + "\": [", System.StringComparison.Ordinal);
        if (keyIdx < 0)
        {
            // The key is missing, so create it in front of the anchor key.
            var anchor = insertBefore is null ? -1 : block.IndexOf(insertBefore, System.StringComparison.Ordinal);
            if (anchor < 0) throw new System.ArgumentException("Indicator has no \"" + key + "\" array.");
            // The new empty array starts at the anchor's old position, so keyIdx points at it and
            // the '[' search finds it.
            block = block[..anchor] + "\"" + key + "\": [], " + block[anchor..];
            keyIdx = anchor;
        }

        var open = block.IndexOf('[', keyIdx);
        var close = ArrayEnd(block, open);
        var existing = block[(open + 1)..close];
        // A value is skipped when its quoted form already occurs in the array text, ignoring case;
        // the check sees the array as it was before this call.
        var toAdd = incoming
            .Where(v => !existing.Contains("\"" + v + "\"", System.StringComparison.OrdinalIgnoreCase))
            .Select(v => JsonSerializer.Serialize(v))
            .ToList();
        if (toAdd.Count == 0) return block;

        // Example: ["a"] plus b gives ["a", "b"]; a blank array receives just the new values.
        string merged = existing.Trim().Length == 0
            ? string.Join(", ", toAdd)
            : existing.TrimEnd() + ", " + string.Join(", ", toAdd);
        return block[..(open + 1)] + merged + block[close..];
    }

    static int ArrayEnd(string text, int open)
    {
        var inString = false;
        // After a backslash inside a string the next character is skipped, so an escaped quote
        // doesn't end the string and a ']' inside a value such as "a]b" is not the end.
        for (var i = open + 1; i < text.Length; i++)
        {
            var c = text[i];
            if (inString)
            {
                if (c == '\\') i++;
                else if (c == '"') inString = false;
                continue;
            }
            if (c == '"') inString = true;
            else if (c == ']') return i;
        }
        throw new System.ArgumentException("Unterminated array in definitions.");
    }
}
