using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BelveVan.Shared;

/// <summary>
/// What makes "the same thing" as far as a person is concerned. A detection
/// fires once per process (`Fatal (PID 8352)`, `Fatal (PID 8456)`, …), so
/// muting one pid would be a no-op on the very next scan. A rule is the title
/// with the singular bits stripped: "PID 8352" → `#`, a quoted service name →
/// `"…"`.
/// </summary>
public static partial class FindingRule
{
    /// <summary><see cref="Finding.IndicatorId"/> is the stable rule id when
    /// present. Falls back to the "rule" metadata entry, and otherwise to the
    /// module plus a normalised title.</summary>
    public static string KeyOf(Finding f)
    {
        // IndicatorId takes precedence, so a mute survives wording changes in the title.
        if (!string.IsNullOrEmpty(f.IndicatorId))
            return f.IndicatorId!;
        if (f.Metadata.TryGetValue("rule", out var rule) && !string.IsNullOrEmpty(rule))
            return rule;
        return f.Module + ":" + Normalize(f.Title);
    }

    /// <summary>The human part: "Fatal trace in «cwd»" → "Fatal".</summary>
    public static string LabelOf(Finding f)
    {
        // "<indicator id> trace in <location>" reads best as the trace itself,
        // so cut at that rather than at the first colon (the path often has one).
        var t = f.Title;
        int trace = t.IndexOf(" trace in ", StringComparison.Ordinal);
        // Requires trace > 0 so a title that starts with " trace in " is not cut to an empty
        // label.
        if (trace > 0) return t[..trace];
        int colon = t.IndexOf(':');
        return colon > 0 ? t[..colon].Trim() : t;
    }

    public static string Normalize(string title)
    {
        var s = title;
        // Everything after the first colon is the specific instance.
        int colon = s.IndexOf(':');
        // Requires colon > 0, so a title with a leading colon is kept whole. For example, "Fatal
        // (PID 8352): C:\x" becomes "Fatal (PID 8352)" here and ends as "fatal (pid #)".
        if (colon > 0) s = s[..colon];
        // Quoted values are also specific: service names, file paths, files.
        s = Quoted().Replace(s, "\"…\"");
        // And the remaining digits (pids, counts, ports, sizes…).
        s = Digits().Replace(s, "#");
        // Lowercased so titles that differ only in case share one rule key.
        return s.Trim().ToLowerInvariant();
    }

    /// <summary>
    /// The summary scored without the findings whose rule is muted.
    /// </summary>
    public static ScanSummary SummarizeWithout(IReadOnlyList<Finding> findings, IReadOnlySet<string> mutedRules)
    {
        // With nothing muted, key computation is skipped and the result matches plain scoring.
        if (mutedRules.Count == 0) return RiskScorer.Summarize(findings);
        // Muting works by finding Id, so findings that share an Id are kept or dropped together.
        var muted = findings.Where(f => mutedRules.Contains(KeyOf(f))).Select(f => f.Id).ToHashSet();
        // A correlation is built *from* the findings it names, and when all of
        // them are muted it stops being a real conclusion — it has to go too.
        var keep = findings.Where(f =>
            !muted.Contains(f.Id) &&
            !(f.Category == FindingCategory.Correlation && f.RelatedFindingIds.Count > 0 &&
              f.RelatedFindingIds.All(muted.Contains))).ToList();
        return RiskScorer.Summarize(keep);
    }

    /// <summary>
    /// Quoted() runs before Digits() in Normalize, so numbers inside quotes disappear along with
    /// the quoted value.
    /// </summary>
    [GeneratedRegex("\"[^\"]*\"")]
    private static partial Regex Quoted();
    // Digit runs with an optional fraction, so a version such as `7.63`
    // collapses to a single `#`.
    [GeneratedRegex(@"\d+(\.\d+)?")]
    private static partial Regex Digits();
}
