/*
 * Holds one scan module's outcome status, optional message, elapsed milliseconds and counts of
 * examined items and findings.
 */
namespace BelveVan.Shared;

public sealed class ModuleResult
{
    public string Module { get; set; } = "";
    public ModuleStatus Status { get; set; }
    public string? Message { get; set; }
    public long DurationMs { get; set; }
    public int ItemsExamined { get; set; }
    public int FindingCount { get; set; }
}
