using System.Text.Json;
using System.Text.Json.Serialization;
using BelveVan.Shared;

namespace BelveVan.Core.Detection;

public sealed class DefinitionsFile
{
    /// <summary>
    /// The version defaults to "0" when the JSON omits it.
    /// </summary>
    public string Version { get; set; } = "0";
    public string? Published { get; set; }
    public List<Indicator> Indicators { get; set; } = new();
    public List<GameFileRule> GameFileRules { get; set; } = new();
    public List<string> AnalysisTools { get; set; } = new();
    public List<string> YaraRules { get; set; } = new();
}

/// <summary>
/// One scannable artifact and the on-disk signals that identify it: file names, name and
/// path patterns, product names, digests, embedded strings and domains.
/// </summary>
public sealed class Indicator
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Family { get; set; } = "";
    /// <summary>
    /// Type and Severity default to cheat and High, so an entry that omits them is treated as a
    /// high-severity cheat.
    /// </summary>
    public string Type { get; set; } = "cheat";
    public Severity Severity { get; set; } = Severity.High;
    public int Confidence { get; set; } = 50;
    public List<string> FileNames { get; set; } = new();
    public List<string> NamePatterns { get; set; } = new();
    public List<string> PathPatterns { get; set; } = new();
    public List<string> ProductNames { get; set; } = new();
    /// <summary>Exact content digests, hex.</summary>
    public List<string> Sha256 { get; set; } = new();
    public List<string> Sha1 { get; set; } = new();
    /// <summary>Strings a loader, cheat or stealer plausibly carries (C2 URLs, function
    /// names, user-agents).</summary>
    public List<string> ContentStrings { get; set; } = new();
    /// <summary>
    /// Number of content strings that must match in one file before the indicator applies.
    /// </summary>
    public int MinContentMatches { get; set; } = 2;
    public List<string> Domains { get; set; } = new();
    public string? Notes { get; set; }
}

/// <summary>
/// A legitimate game file that cheats remove or replace.
/// </summary>
public sealed class GameFileRule
{
    public string Id { get; set; } = "";
    public string Pattern { get; set; } = "";
    /// <summary>
    /// Location is a free-form key whose default is the "GtaRoot" value.
    /// </summary>
    public string Location { get; set; } = "GtaRoot";
    public Severity Severity { get; set; } = Severity.High;
    /// <summary>
    /// Game file rules default to lower confidence than indicators, 40 against 50.
    /// </summary>
    public int Confidence { get; set; } = 40;
    public string Reason { get; set; } = "";
}
