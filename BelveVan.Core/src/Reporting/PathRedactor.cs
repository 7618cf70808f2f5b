using System.Text.RegularExpressions;
using BelveVan.Shared;

namespace BelveVan.Core.Reporting;

/// <summary>
/// Replaces the current user's profile folder in report strings with %USERPROFILE% and other users'
/// profile folders with a placeholder (privacy); the Public and Default profiles stay as they are.
/// </summary>
public static partial class PathRedactor
{
    /// <summary>
    /// Captures only the first folder name after "X:\Users\"; the rest of the path stays unchanged.
    /// The name stops at path separators, characters not allowed in file names, ';' and line
    /// breaks, so listed paths stay separate.
    /// </summary>
    [GeneratedRegex(@"(?<drive>[A-Za-z]:\\Users\\)(?<name>[^\\/:*?""<>|;\r\n]+)", RegexOptions.IgnoreCase)]
    private static partial Regex ProfilePath();

    public static string? Redact(string? text, string profileFolder)
    {
        // A quick substring test skips the regex for the common text that contains no profile
        // path.
        if (string.IsNullOrEmpty(text) || text.IndexOf(@"\Users\", StringComparison.OrdinalIgnoreCase) < 0)
            return text;
        return ProfilePath().Replace(text, m =>
        {
            var name = m.Groups["name"].Value;
            // Shared profiles hold no personal name, so they are left readable.
            if (name.Equals("Public", StringComparison.OrdinalIgnoreCase) ||
                name.Equals("Default", StringComparison.OrdinalIgnoreCase))
                return m.Value;
            return IsCurrentUser(name, profileFolder)
                ? @"%USERPROFILE%"
                : m.Groups["drive"].Value + "<other-user>";
        });
    }

    private static bool IsCurrentUser(string name, string userName)
    {
        // Also accept an 8.3 short name whose stub before '~' starts the user name
        // with spaces and dots removed.
        if (name.Equals(userName, StringComparison.OrdinalIgnoreCase)) return true;
        var tilde = name.IndexOf('~');
        // No tilde, or a tilde at position 0, means no short-name stub to compare.
        if (tilde <= 0) return false;
        var stub = name[..tilde];
        // Example: "JOHNSM~1" has stub "JOHNSM", which starts "John Smith" once spaces are
        // removed, so it counts as the current user.
        return userName.Replace(" ", "").Replace(".", "")
            .StartsWith(stub, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Applies redaction to every path-like string in the report, in place.</summary>
    public static void Apply(ScanReport report)
    {
        // The trailing backslash is trimmed first; otherwise GetFileName would return an empty
        // string and no current-user match would be found.
        var user = Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\'));
        foreach (var f in report.Findings)
        {
            f.ArtifactPath = Redact(f.ArtifactPath, user);
            f.Title = Redact(f.Title, user);
            f.Reason = Redact(f.Reason, user);
            // Keys are free text and can embed a path, so they must be scrubbed too — and kept unique,
            // since several entries can redact to the same key.
            f.Metadata = RedactKeys(f.Metadata, user);
        }
        foreach (var a in report.System.Accounts) a.DisplayName = Redact(a.DisplayName, user);
        foreach (var m in report.Modules) m.Message = Redact(m.Message, user);
        report.Integrity.Warnings = [.. report.Integrity.Warnings.Select(w => Redact(w, user))];
        report.GameInstall.GtaPath = Redact(report.GameInstall.GtaPath, user);
        report.GameInstall.FiveMPath = Redact(report.GameInstall.FiveMPath, user);
        // Set after the account display names have been redacted, so the plain user name never
        // stays in the report.
        report.System.UserName = "%USERNAME%";
        report.Summary.Headlines = [.. report.Summary.Headlines.Select(h => Redact(h, user))];
    }

    private static Dictionary<string, string> RedactKeys(Dictionary<string, string> metadata, string user)
    {
        // Rebuilt as a new dictionary: it uses default ordinal key comparison, whatever comparer
        // the original had.
        var fixedUp = new Dictionary<string, string>(metadata.Count);
        foreach (var (key, value) in metadata)
        {
            var baseKey = Redact(key, user);
            var k = baseKey;
            // When keys collide after redaction, the later one becomes "key (2)", then "key (3)";
            // insertion order decides which key keeps its plain name.
            for (var n = 2; fixedUp.ContainsKey(k); n++) k = $"{baseKey} ({n})";
            fixedUp[k] = Redact(value, user);
        }
        return fixedUp;
    }
}
