/*
 * Recovers a server origin from a scanner download's file name: the regex checks the shape and
 * captures host and optional port, and ServerFrom chooses the scheme and normalizes the result
 * through Uri.
 */
using System.Text.RegularExpressions;

namespace BelveVan.Shared;

public static partial class ScannerFileName
{
    /// <summary>
    /// Allows "-", "_" or a space after the prefix, an optional " (n)" copy suffix, and ignores
    /// case.
    /// </summary>
    [GeneratedRegex(
        @"^BelveVan[-_ ][A-Za-z0-9]{10,32}@(?<host>[A-Za-z0-9](?:[A-Za-z0-9.-]{0,251}[A-Za-z0-9])?)(?:_(?<port>\d{1,5}))?(?:\s*\(\d+\))?\.exe$",
        RegexOptions.IgnoreCase)]
    private static partial Regex Pattern();

    /// <summary>
    /// Reads the server origin carried in a scanner download's file name
    /// (BelveVan-&lt;id&gt;@host[_port].exe). Returns null when the name does not match.
    /// </summary>
    public static string? ServerFrom(string? fileName)
    {
        var match = Pattern().Match(fileName ?? "");
        if (!match.Success) return null;

        var host = match.Groups["host"].Value.ToLowerInvariant();
        // Local hosts get http, others https and need a dot; "BelveVan-abcdefghij@localhost_5000
        // (2).exe" yields http for localhost on port 5000.
        var local = host is "localhost" or "127.0.0.1" || host.EndsWith(".localhost", System.StringComparison.Ordinal);
        if (!local && !host.Contains('.')) return null;

        var scheme = local ? "http://" : "https://";
        // A port above 65535 passes the regex but fails here, giving null.
        if (!System.Uri.TryCreate(scheme + host + (match.Groups["port"].Success ? ":" + match.Groups["port"].Value : ""),
                System.UriKind.Absolute, out var uri))
            return null;
        return uri.GetLeftPart(System.UriPartial.Authority);
    }
}
