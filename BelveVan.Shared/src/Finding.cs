/*
 * A serializable record of one scan finding: what was seen, its category, severity, evidence kind
 * and confidence, where it came from, and links to other findings by their Id values.
 */
using System.Text.Json.Serialization;

namespace BelveVan.Shared;

public sealed class Finding
{
    /// <summary>
    /// Each new instance gets a fresh 32-character lowercase hex id (GUID "N" format);
    /// deserialization replaces it when the JSON carries an id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public FindingCategory Category { get; set; }
    public Severity Severity { get; set; }
    public string Module { get; set; } = "";
    public string Title { get; set; } = "";
    /// <summary>Human-readable explanation.</summary>
    public string Reason { get; set; } = "";
    public EvidenceKind Kind { get; set; }
    public int Confidence { get; set; } // 0-100
    public string? ArtifactPath { get; set; }
    public string? Sha256 { get; set; }
    public string? IndicatorId { get; set; }
    public Dictionary<string, string> Metadata { get; set; } = new();
    public DateTimeOffset? Timestamp { get; set; }
    public List<string> RelatedFindingIds { get; set; } = new();

    /// <summary>
    /// What the finding is about (cheat name, executable, driver).
    /// </summary>
    public string? Subject { get; set; }
}
