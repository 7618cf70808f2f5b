using System.Linq;

namespace BelveVan.Shared;

/// <summary>
/// The one place a scan's score and verdict are decided.
/// </summary>
public static class RiskScorer
{
    /// <summary>
    /// Info and any unlisted severity weigh 0, which adds nothing to the score, but they are still
    /// counted in the summary.
    /// </summary>
    private static double Weight(Severity s) => s switch
    {
        Severity.Critical => 40,
        Severity.High => 18,
        Severity.Medium => 8,
        Severity.Low => 2.5,
        _ => 0,
    };

    /// <summary>
    /// Independent proof: an indicator finding with confidence of at least 70
    /// that matched on a hash or on content strings, is a content signature
    /// match, or is a Critical correlation with confidence of at least 85.
    /// </summary>
    public static bool IsCheatConfirmed(IReadOnlyList<Finding> findings) =>
        findings.Any(f =>
            f.IndicatorId != null && f.Confidence >= 70 &&
            (f.Metadata.GetValueOrDefault("matchedOn") is "SHA-256" or "SHA-1" or "content strings" ||
             f.Title.EndsWith("content signature", StringComparison.Ordinal) ||
             (f.Category == FindingCategory.Correlation && f.Severity == Severity.Critical && f.Confidence >= 85)));

    /// <summary>
    /// Firm, cheat-specific evidence: a High or Critical finding from a
    /// cheat-specific category, or a High or Critical correlation with an
    /// indicator id.
    /// </summary>
    public static bool HasCheatEvidence(IReadOnlyList<Finding> findings) =>
        findings.Any(f => f.Severity >= Severity.High
            && (f.Category is FindingCategory.LiveProcess
                            or FindingCategory.KnownCheatArtifact or FindingCategory.GameIntegrity
                || (f.Category == FindingCategory.Correlation && f.IndicatorId is not null)));

    /// <summary>Scores the findings and decides the verdict.</summary>
    public static ScanSummary Summarize(IReadOnlyList<Finding> findings)
    {
        // A correlation is built *from* the findings it names, so they are the same observation twice.
        var correlatedMembers = findings
            .Where(f => f.Category == FindingCategory.Correlation)
            .SelectMany(f => f.RelatedFindingIds)
            .ToHashSet();
        // One Critical finding at confidence 90 contributes 36. If a correlation also names it, it
        // contributes 18, so the same observation is not counted twice at full weight.
        var raw = findings.Sum(f => Weight(f.Severity) * f.Confidence / 100.0 *
                                    (correlatedMembers.Contains(f.Id) ? 0.5 : 1.0));
        // This is a saturating curve. A raw of 36 gives 55, 45 gives 63, and 90 gives 86. The
        // score only rounds up to 100 once raw passes about 238.
        int score = (int)Math.Round(100.0 * (1 - Math.Exp(-raw / 45.0)));
        // Without cheat-specific evidence the score is capped below the
        // threshold that denies.
        bool cheat = HasCheatEvidence(findings);
        // 69 sits one below the 70 threshold for Critical, so without cheat evidence the score alone
        // can never deny. namedHit also needs cheat evidence, so Critical cannot happen at all in
        // that case.
        if (!cheat) score = Math.Min(score, 69);
        // With cheat evidence, one confident Critical finding is enough to deny.
        bool namedHit = cheat && findings.Any(f => f.Severity == Severity.Critical && f.Confidence >= 60);
        // CheatDetected overrides every other verdict, including one from a capped score. Any Medium
        // or higher finding lifts a low score from Safe to at least LowRisk.
        var verdict = !IsCheatConfirmed(findings)
            ? (namedHit || score >= 70 ? RiskVerdict.Critical :
               score >= 40 ? RiskVerdict.Suspicious :
               score >= 12 || findings.Any(f => f.Severity >= Severity.Medium) ? RiskVerdict.LowRisk : RiskVerdict.Safe)
            : RiskVerdict.CheatDetected;

        // Counts include both correlations and their member findings. Distinct keeps the first
        // occurrence of each title in sorted order, so a repeated title takes its highest-ranked
        // position.
        return new ScanSummary
        {
            RiskScore = score,
            Verdict = verdict,
            Critical = findings.Count(f => f.Severity == Severity.Critical),
            High = findings.Count(f => f.Severity == Severity.High),
            Medium = findings.Count(f => f.Severity == Severity.Medium),
            Low = findings.Count(f => f.Severity == Severity.Low),
            Info = findings.Count(f => f.Severity == Severity.Info),
            // Correlations first, then by severity and confidence; at most six distinct titles.
            Headlines = findings.Where(f => f.Severity >= Severity.Medium)
                .OrderByDescending(f => f.Category == FindingCategory.Correlation).ThenByDescending(f => f.Severity).ThenByDescending(f => f.Confidence)
                .Select(f => f.Title).Distinct().Take(6).ToList(),
        };
    }
}
