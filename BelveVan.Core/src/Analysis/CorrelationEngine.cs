using System.Text.RegularExpressions;
using BelveVan.Core.Scanning;
using BelveVan.Shared;

namespace BelveVan.Core.Analysis;

/// <summary>
/// Turns a pile of weak signals into stronger conclusions, and says why.
/// Every conclusion carries the list of findings and sources it rests on, so it can be disproved.
/// </summary>
public static class CorrelationEngine
{
    /// <summary>How far back from a session's start a precursor event still counts as part of it.</summary>
    public static readonly TimeSpan SessionWindowBefore = TimeSpan.FromHours(1);

    /// <summary>How far forward from a session's start a download/drop item still counts as part of it.</summary>
    public static readonly TimeSpan SessionWindowAfter = TimeSpan.FromHours(6);

    /// <summary>Runs every cross-module rule and returns only the findings it produced.</summary>
    public static List<Finding> Correlate(IReadOnlyList<Finding> findings, ScanContext context)
    {
        var derived = new List<Finding>();
        var sessions = context.Game.Sessions;

        // Index file-level findings by their artifact, so the same file seen by two modules
        // (e.g. "dropped to disk" and "currently on disk") can be seen as one thing.
        var fileFindings = findings.Where(f => f.Subject is { Length: > 0 } && f.Severity >= Severity.Low
            && f.Category is FindingCategory.KnownCheatArtifact or FindingCategory.HistoricalActivity or FindingCategory.AntiForensics)
            .ToList();

        // Maps each subject name to the distinct file keys seen under it; this feeds the name
        // fallback in the grouping below.
        var pathsByName = fileFindings.Where(f => FileKey(f) is not null)
            .GroupBy(f => f.Subject, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.Select(f => FileKey(f)!).Distinct().ToList(),
                          StringComparer.OrdinalIgnoreCase);

        foreach (var group in fileFindings.GroupBy(f =>
            FileKey(f) ?? (pathsByName.TryGetValue(f.Subject, out var paths) && paths.Count == 1
                ? paths[0] : $"name:{f.Subject.ToLowerInvariant()}")))
        {
            var items = group.ToList();
            var sources = items.Select(f => SourceOf(f)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            var timedItems = items.Where(f => f.Timestamp is not null)
                .Select(f => (Finding: f, Session: NearestSession(sessions, f.Timestamp!.Value)))
                .Where(x => x.Session is not null).ToList();
            var anyExecuted = items.Any(f => f.Kind is EvidenceKind.Execution);
            var anyDeleted = items.Any(f => f.Kind == EvidenceKind.Deletion)
                || items.Any(f => f.Kind == EvidenceKind.Execution && f.Metadata.GetValueOrDefault("fileExists") == "no");
            var anyIndicator = items.Any(f => f.IndicatorId is not null);

            // Only interesting when at least two independent sources agree, or when a known
            // indicator falls within a game session.
            if (sources.Count >= 2 || (timedItems.Count > 0 && anyIndicator))
            {
                // The lead is the highest severity, with confidence breaking ties; its subject,
                // title, kind and indicator stand for the whole group.
                var lead = items.MaxBy(f => (f.Severity, f.Confidence))!;
                // Noisy-OR combination: the chance that at least one finding is right, treating
                // each as independent. Confidences of 60 and 50 give 1 - 0.4*0.5 = 0.8, so 80. Any
                // finding at 100 pins the result at 100 before the bumps and the clamp below.
                var probability = 1.0 - items.Aggregate(1.0, (acc, f) => acc * (1 - f.Confidence / 100.0));
                var confidence = (int)Math.Round(probability * 100);
                var tier = lead.Severity;
                var logic = new List<string>();

                // Corroboration: one notch up per kind of evidence.
                if (sources.Count >= 2)
                {
                    tier = Bump(tier);
                    logic.Add($"Seen by {sources.Count} independent sources: {string.Join(", ", sources)}.");
                }

                if (timedItems.Count > 0)
                {
                    tier = Bump(tier);
                    // Session timing adds 10 points but stops at 98, so no conclusion ever claims
                    // certainty.
                    confidence = Math.Min(98, confidence + 10);
                    // Among session-matched items, the one nearest its own session's start is
                    // cited, matching how NearestSession ranks sessions.
                    var closest = timedItems.OrderBy(x => Math.Abs((x.Finding.Timestamp!.Value - x.Session!.StartedAt).TotalMinutes)).First();
                    logic.Add($"Executed at {closest.Finding.Timestamp:u}, within the window of a FiveM/GTA session that started at {closest.Session!.StartedAt:u} ({closest.Session.Source}).");
                }

                if (anyExecuted && anyDeleted)
                {
                    confidence = Math.Min(98, confidence + 5);
                    logic.Add("The program was executed and later deleted, consistent with removing evidence.");
                }

                // A strong indicator match backed by execution evidence from three or more
                // sources goes straight to the top tier.
                var strongIndicator = items.Where(f => f.IndicatorId is not null).Select(f => f.Confidence)
                    .DefaultIfEmpty(0).Max() >= 60;
                // The jump to Critical needs all of these at once: a classified lead carrying an
                // indicator, three or more sources, execution evidence and an indicator match at
                // confidence 60 or more.
                if (lead.Category == FindingCategory.KnownCheatArtifact && lead.IndicatorId is not null
                    && tier < Severity.Critical && sources.Count >= 3 && anyExecuted && strongIndicator)
                {
                    tier = Severity.Critical;
                }

                // Without an indicator match, or with only a weak one, corroboration alone
                // can't lift a file past the evidence behind it.
                if (!anyIndicator && tier > Severity.Medium)
                {
                    tier = Severity.Medium;
                }
                else if (!strongIndicator && tier > Severity.High)
                {
                    tier = Severity.High;
                }

                derived.Add(new Finding
                {
                    Module = "Correlation",
                    Category = FindingCategory.Correlation,
                    // Execution evidence in the group makes the conclusion an execution trace.
                    Kind = anyExecuted ? EvidenceKind.Execution : lead.Kind,
                    Severity = tier,
                    Confidence = Math.Clamp(confidence, 0, 98),
                    Title = "Corroborated: " + lead.Subject + (lead.IndicatorId is null ? ""
                        : " (" + lead.Title.Split(" trace", 2)[0] + ")"),
                    Reason = string.Join(" ", logic),
                    ArtifactPath = items.Select(f => f.ArtifactPath).FirstOrDefault(p => p is not null && Path.IsPathRooted(p))
                        ?? lead.ArtifactPath,
                    Sha256 = items.Select(f => f.Sha256).FirstOrDefault(h => h is not null),
                    IndicatorId = lead.IndicatorId,
                    Timestamp = items.Where(f => f.Timestamp is not null).Select(f => f.Timestamp).Max(),
                    Subject = lead.Subject,
                    RelatedFindingIds = items.Select(f => f.Id).ToList(),
                    Metadata = new Dictionary<string, string>
                    {
                        ["sources"] = string.Join(", ", sources),
                        ["evidenceKinds"] = string.Join(", ", items.Select(f => f.Kind.ToString()).Distinct()),
                        ["timeline"] = string.Join("; ", items.Where(f => f.Timestamp is not null)
                            .OrderBy(f => f.Timestamp).Select(f => $"{f.Timestamp:u} {SourceOf(f)} ({f.Kind})"))
                    }
                });
            }
        }

        // Several independent anti-forensic indicators together are worse than any one of them.
        var evidence = findings.Where(f => f.Category == FindingCategory.AntiForensics && f.Severity >= Severity.Medium).ToList();
        // Indicators of the same kind differing only in quoted values or numbers count once, so
        // for example two "cleared" records do not look like independent signals.
        var kindCount = evidence.Select(IndicatorKind).Distinct(StringComparer.OrdinalIgnoreCase).Count();
        if (kindCount >= 2)
        {
            derived.Add(new Finding
            {
                Module = "Correlation",
                Category = FindingCategory.Correlation,
                Severity = kindCount >= 3 ? Severity.High : Severity.Medium,
                Kind = EvidenceKind.Tampering,
                Confidence = Math.Min(90, 30 + kindCount * 12),
                Title = $"{kindCount} independent anti-forensic indicators",
                Reason = "Several forensic records were cleared, disabled or recreated. Each has innocent explanations " +
                         "on its own; together they suggest deliberate trace cleaning. Missing evidence is a reason " +
                         "to investigate, not proof of cheating.",
                RelatedFindingIds = evidence.Select(f => f.Id).ToList(),
                Timestamp = evidence.Where(f => f.Timestamp is not null).Select(f => f.Timestamp).Max(),
                Metadata = new Dictionary<string, string>
                {
                    ["indicators"] = string.Join("; ", evidence.Select(f => f.Title))
                }
            });
        }

        return derived;
    }

    /// <summary>Finds the session `time` most plausibly belongs to, or null if it doesn't fall near one.</summary>
    public static GameSession? NearestSession(IReadOnlyList<GameSession> sessions, DateTimeOffset time) =>
        sessions.Where(s => time >= s.StartedAt - SessionWindowBefore && time <= s.StartedAt + SessionWindowAfter)
                .OrderBy(s => Math.Abs((time - s.StartedAt).TotalMinutes))
                .FirstOrDefault();

    // The module is often "file on disk (prefetch)" while the subject is just the name, so
    // a source name is the module split at its "(kind)" suffix.
    internal static string SourceOf(Finding f)
    {
        var source = (f.Metadata.GetValueOrDefault("source") ?? f.Module).Trim();
        var paren = source.IndexOf(" (", StringComparison.Ordinal);
        // Only a trailing "(kind)" suffix counts; a parenthesis at position 0 or one that does not
        // end the string is ignored.
        var kind = paren > 0 && source.EndsWith(")") ? source[(paren + 2)..^1] : "";
        if (kind.Length > 0)
        {
            // For "fake ..." sources the kind in parentheses is the real source, so it replaces
            // the whole name; for others the suffix is just dropped.
            source = source.StartsWith("fake ", StringComparison.OrdinalIgnoreCase) ? kind : source[..paren];
        }
        // All file-presence modules fold into one "file system" source, so two disk views of the
        // same file count as one source, not as corroboration.
        return source.StartsWith("file on ", StringComparison.OrdinalIgnoreCase)
            || source.Equals("file system", StringComparison.OrdinalIgnoreCase)
            ? "file system" : source.ToLowerInvariant();
    }

    /// <summary>
    /// Quoted text, digits and everything after the first ": " in the title are removed, leaving a
    /// kind label that stays the same across instances.
    /// </summary>
    private static string IndicatorKind(Finding f) =>
        Regex.Replace(f.Module + ":" + f.Title, "\"[^\"]*\"|[0-9]+|:\\s.*$", "").Trim();

    /// <summary>
    /// Identifies the same file across modules with no shared ArtifactPath convention:
    /// path first, falling back to a hash some producers include instead.
    /// </summary>
    private static string? FileKey(Finding f)
    {
        // Only fully qualified paths are used as keys; relative or drive-relative paths could name
        // different files.
        if (f.ArtifactPath is { } p && Path.IsPathFullyQualified(p))
        {
            return "path:" + p.ToLowerInvariant();
        }
        return f.Sha256 is { } h ? "sha:" + h.ToLowerInvariant() : null;
    }

    /// <summary>
    /// Moves up one severity step and stops at Critical, relying on the enum's values being
    /// consecutive.
    /// </summary>
    private static Severity Bump(Severity s) => s >= Severity.Critical ? Severity.Critical : s + 1;
}
