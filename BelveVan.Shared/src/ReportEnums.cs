using System.Text.Json.Serialization;

namespace BelveVan.Shared;

[JsonConverter(typeof(JsonStringEnumConverter<ModuleStatus>))]
public enum ModuleStatus { Completed, Partial, Skipped, Failed }

/// <summary>
/// Enum values are serialized as names, so renaming a member breaks existing reports.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<RiskVerdict>))]
public enum RiskVerdict { Safe, LowRisk, Suspicious, Critical, CheatDetected }

/// <summary>
/// Serialized by name; the order of the members does not affect the JSON.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<EvidenceKind>))]
public enum EvidenceKind
{
    /// <summary>Artifact exists on disk right now.</summary>
    Presence,
    /// <summary>Evidence the artifact was run.</summary>
    Execution,
    /// <summary>Last-modified time of an artifact — meaningful only in context.</summary>
    Modification,
    /// <summary>Evidence of deletion.</summary>
    Deletion,
    /// <summary>Observed in a running process.</summary>
    Live,
    /// <summary>Configuration change.</summary>
    Configuration,
    /// <summary>Evidence that logging was tampered with.</summary>
    Tampering
}

/// <summary>
/// Declared from lowest to highest, so numeric order is severity order.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<Severity>))]
public enum Severity { Info, Low, Medium, High, Critical }

[JsonConverter(typeof(JsonStringEnumConverter<FindingCategory>))]
public enum FindingCategory
{
    /// <summary>FiveM/GTA file, authenticode, or build modification.</summary>
    GameIntegrity,
    /// <summary>Known cheat executable/mod/script/loader match.</summary>
    KnownCheatArtifact,
    /// <summary>Execution or deletion evidence from Windows tracing.</summary>
    HistoricalActivity,
    /// <summary>Injected/mapped/suspicious/screen-recording process.</summary>
    LiveProcess,
    /// <summary>Problems with the scan itself.</summary>
    ScanIntegrity,
    /// <summary>Trace cleaning.</summary>
    AntiForensics,
    /// <summary>Exclusions, suspicious drivers, etc.</summary>
    SystemConfiguration,
    /// <summary>Hash + content + behavior correlation.</summary>
    Correlation,
    /// <summary>Run keys, scheduled tasks, services, suspicious app loading.</summary>
    Persistence,
    /// <summary>Hardware identifiers, linked accounts, shared machines — linking evidence, not cheat evidence.</summary>
    Hardware,
    /// <summary>Access to other processes' memory.</summary>
    ProcessAccess,
    /// <summary>Windows user accounts.</summary>
    Accounts
}
