using System.Text.Json;

namespace BelveVan.Core.Detection;

/// <summary>
/// Signed drivers known to be vulnerable or malicious, keyed by the SHA-256 of the
/// driver file. Finding one of these on a machine is a BYOVD (Bring Your Own
/// Vulnerable Driver) tell.
/// </summary>
public sealed class VulnerableDrivers
{
    /// <summary>A listed driver; looked up by the SHA-256 of the whole file.</summary>
    public sealed record Entry(string Id, string Name, bool Malicious);

    /// <summary>
    /// Keys compare case-insensitively, so an upper- or lower-case hash from the caller finds the
    /// same entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _bySha256;

    public string Version { get; }
    public int Count => _bySha256.Count;
    private VulnerableDrivers(Dictionary<string, Entry> map, string version)
    { _bySha256 = map; Version = version; }

    public static VulnerableDrivers Default => Embedded.Value;

    private static readonly Lazy<VulnerableDrivers> Embedded = new(() =>
    {
        byte[]? raw = DetectionDatabase.ReadEmbedded("BelveVan.vulnerable-drivers.json");
        // With no embedded list every lookup misses and Version reads "none" rather than failing
        // startup.
        return raw is null ? new VulnerableDrivers(new(), "none") : Parse(raw);
    });

    public Entry? Lookup(string? sha256) =>
        sha256 is not null && _bySha256.TryGetValue(sha256, out Entry? e) ? e : null;

    public static VulnerableDrivers Parse(byte[] raw)
    {
        using JsonDocument doc = JsonDocument.Parse(raw);
        Dictionary<string, Entry> map = new(StringComparer.OrdinalIgnoreCase);
        foreach (JsonElement e in doc.RootElement.GetProperty("drivers").EnumerateArray())
        {
            var entry = new Entry(e.GetProperty("id").GetString() ?? "",
                e.GetProperty("name").GetString() ?? "",
                e.GetProperty("malicious").GetBoolean());
            foreach (JsonElement h in e.GetProperty("sha256").EnumerateArray())
            {
                string? hash = h.GetString();
                // Only 64-character values are kept; TryAdd keeps the first entry when two drivers
                // list the same hash.
                if (hash is { Length: 64 }) map.TryAdd(hash, entry);
            }
        }
        // A file without "generated" yields an empty Version, not "none", which marks the embedded
        // list as absent.
        return new VulnerableDrivers(map,
            doc.RootElement.TryGetProperty("generated", out JsonElement g) ? g.GetString() ?? "" : "");
    }

    /// <summary>
    /// Builds the definitions JSON from the loldrivers.io driver list: each record's
    /// KnownVulnerableSamples SHA-256 hashes, with the sample filenames (or, lacking
    /// those, the record's tags) as the display name.
    /// </summary>
    public static byte[] FromLolDrivers(Stream lolDriversJson, DateTimeOffset generated)
    {
        using JsonDocument doc = JsonDocument.Parse(lolDriversJson,
            new JsonDocumentOptions { AllowTrailingCommas = true });
        var drivers = new List<object>();
        foreach (JsonElement rec in doc.RootElement.EnumerateArray())
        {
            // Sorted, de-duplicated sets keep the output stable between runs on the same feed.
            var hashes = new SortedSet<string>(StringComparer.Ordinal);
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            if (rec.TryGetProperty("KnownVulnerableSamples", out JsonElement samples) &&
                samples.ValueKind == JsonValueKind.Array)
                foreach (JsonElement s in samples.EnumerateArray())
                {
                    if (s.TryGetProperty("SHA256", out JsonElement sha))
                    {
                        string? h = sha.GetString();
                        // Hashes are lowercased here, so "AB12..." and "ab12..." collapse to one
                        // value.
                        if (h is { Length: 64 } && h.All(char.IsAsciiHexDigit)) hashes.Add(h.ToLowerInvariant());
                    }
                    if (s.TryGetProperty("Filename", out JsonElement f))
                    {
                        string? n = f.GetString();
                        if (n is { Length: > 0 }) names.Add(n);
                    }
                }
            // Records without a valid hash are dropped; they could never match a file.
            if (hashes.Count == 0) continue; // no file-level hash to match
            // Without sample filenames, the record's tags serve as the name.
            if (names.Count == 0 && rec.TryGetProperty("Tags", out JsonElement tags) && tags.ValueKind == JsonValueKind.Array)
                foreach (JsonElement t in tags.EnumerateArray())
                {
                    string? n = t.GetString();
                    if (n is { Length: > 0 }) names.Add(n);
                }
            string category = rec.TryGetProperty("Category", out JsonElement c) ? c.GetString() ?? "" : "";
            // Only the first four names in sort order are joined, e.g. "a.sys, b.sys, c.sys,
            // d.sys" from six filenames.
            drivers.Add(new
            {
                id = rec.TryGetProperty("Id", out JsonElement id) ? id.GetString() : null,
                name = string.Join(", ", names.Take(4)),
                malicious = category.Contains("malicious", StringComparison.OrdinalIgnoreCase),
                sha256 = hashes,
            });
        }
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            source = "https://www.loldrivers.io",
            generated = generated.ToString("yyyy-MM-dd"),
            drivers,
        });
    }
}
