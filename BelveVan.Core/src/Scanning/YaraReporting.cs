using BelveVan.Core.Detection;
using BelveVan.Core.Forensics;
using BelveVan.Shared;

namespace BelveVan.Core.Scanning;

/// <summary>
/// YARA scanning shared by the scan's file-backed modules.
/// </summary>
public static class YaraReporting
{
    /// Scans one loaded file's bytes against every bundled YARA rule, reporting each
    /// match on the file and returning how many matched.
    public static int ScanAndReport(ScanContext context, ModuleRun run, byte[] data,
        string path, string source, EvidenceKind kind, DateTimeOffset? timestamp,
        Dictionary<string, string>? metadata = null, string? sha256 = null)
    {
        var rules = context.Database.Yara;
        // With no rules or no bytes this returns 0 and leaves no run note.
        if (rules.Count == 0 || data.Length == 0) return 0;

        // A rule cut off mid-scan by the budget's ceiling reports the same result as
        // a clean miss; the run note tells the two apart.
        var matches = YaraLite.Scan(rules, data, data.Length, false, YaraLite.ScanBudget, out var budgetExhausted);
        if (budgetExhausted)
            run.Note($"YARA rules on \"{path}\" ran out of time; the rules not finished were not " +
                     "counted as matches.");
        foreach (var m in matches)
        {
            // Each match gets its own copy of the metadata, so findings never share one
            // dictionary.
            var details = metadata is null ? new Dictionary<string, string>() : new Dictionary<string, string>(metadata);
            details["source"] = source;
            details["matchedOn"] = "YARA";
            details["yaraRule"] = m.Rule.Name;
            // At most the first ten matched strings are kept, to bound the metadata size.
            if (m.Strings.Count > 0) details["yaraStrings"] = string.Join(", ", m.Strings.Take(10));

            run.Report(new Finding
            {
                Category = FindingCategory.KnownCheatArtifact,
                Severity = m.Rule.Severity,
                Kind = kind,
                Confidence = m.Rule.Confidence,
                Title = $"YARA rule {m.Rule.Name} matched in {source}",
                Reason = $"\"{path}\" matches the YARA rule \"{m.Rule.Name}\": {m.Rule.Description}. " +
                         "YARA rules look at what is inside the file or memory, so renaming does not hide it.",
                ArtifactPath = path,
                Sha256 = sha256,
                IndicatorId = "YARA:" + m.Rule.Name,
                Timestamp = timestamp,
                Subject = PathUtil.FileNameKey(path),
                Metadata = details,
            });
        }

        // This count is the number of findings reported above, one per match.
        return matches.Count;
    }
}
