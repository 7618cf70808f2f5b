namespace BelveVan.Core.Forensics;

/// <summary>
/// The "Zone.Identifier" alternate data stream browsers and mail clients attach to a download
/// (the Mark of the Web).
/// </summary>
public static class ZoneIdentifier
{
    // Stream keys and the metadata names they are reported under.
    private static readonly Dictionary<string, string> Keys = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ZoneId"] = "zoneId",
        ["ReferrerUrl"] = "referrerUrl",
        ["HostUrl"] = "hostUrl",
    };

    /// <summary>The zone, referrer and download URL recorded for the file, or null when it has no such stream.</summary>
    public static Dictionary<string, string>? Read(string path)
    {
        string[] lines;
        try { lines = File.ReadAllLines(path + ":Zone.Identifier"); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or NotSupportedException or ArgumentException)
        {
            return null;
        }

        var values = new Dictionary<string, string>();
        foreach (var line in lines)
        {
            var eq = line.IndexOf('=');
            if (eq > 0 && Keys.TryGetValue(line[..eq].Trim(), out var key))
                values[key] = line[(eq + 1)..].Trim();
        }
        return values.Count > 0 ? values : null;
    }
}
