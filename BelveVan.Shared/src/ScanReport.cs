using System.Text.Json.Serialization;

namespace BelveVan.Shared;

public sealed class ScanReport
{
    /// <summary>
    /// Reports start at this version unless the JSON they are read from carries another.
    /// </summary>
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Caps meant for ObservedHashes and ObservedRuns; the lists themselves do not enforce them.
    /// </summary>
    public const int MaxObservedHashes = 40000;
    public const int MaxObservedRuns = 20000;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    /// <summary>
    /// A fresh hex GUID per instance, replaced by the stored value when a report is read.
    /// </summary>
    public string ReportId { get; set; } = Guid.NewGuid().ToString("N");
    public string? ScanId { get; set; }
    public string Game { get; set; } = "FiveM";
    public DateTimeOffset StartedAt { get; set; }
    public DateTimeOffset FinishedAt { get; set; }
    public ScanIntegrityInfo Integrity { get; set; } = new();
    public SystemInfo System { get; set; } = new();
    public GameInstallInfo GameInstall { get; set; } = new();
    public ScanSummary Summary { get; set; } = new();
    public List<ModuleResult> Modules { get; set; } = new();
    public List<Finding> Findings { get; set; } = new();
    /// <summary>
    /// Null means the list was not collected, which is different from an empty list.
    /// </summary>
    public List<string>? ObservedHashes { get; set; }
    public List<ObservedRun>? ObservedRuns { get; set; }
}

/// <summary>
/// Recorded is null when the source gives no time.
/// </summary>
public sealed record ObservedRun(string Sha1, DateTimeOffset? Recorded);

public sealed class SystemInfo
{
    public string MachineName { get; set; } = "";
    public string UserName { get; set; } = "";
    public string? UserSid { get; set; }
    public string OsVersion { get; set; } = "";
    public string? OsBuild { get; set; }
    public string? OsProductName { get; set; }
    public DateTimeOffset? OsInstallDate { get; set; }
    public DateTimeOffset? LastBootTime { get; set; }
    public string? CpuName { get; set; }
    public int LogicalProcessors { get; set; }
    public long TotalMemoryMb { get; set; }
    public string TimeZone { get; set; } = "";
    public bool IsElevated { get; set; }
    public bool IsVirtualMachine { get; set; }
    public string? VirtualMachineHint { get; set; }
    public List<string> Drives { get; set; } = new();
    /// <summary>
    /// Stable, anonymized hardware identifier of this machine.
    /// </summary>
    public string? HardwareId { get; set; }
    public List<HardwareIdentifier> HardwareIds { get; set; } = new();
    /// <summary>Names of connected devices (GPU, monitors, USB).</summary>
    public List<string> ConnectedDevices { get; set; } = new();
    /// <summary>Game platform accounts this Windows user signed in with.</summary>
    public List<LinkedAccount> Accounts { get; set; } = new();
}

public sealed class LinkedAccount
{
    public string Platform { get; set; } = "";
    public string AccountId { get; set; } = "";
    public string? Identifier { get; set; }
    public string? DisplayName { get; set; }
    public DateTimeOffset? LastUsed { get; set; }
    public bool SignedIn { get; set; }
    public string? Source { get; set; }
}

/// <summary>A hardware identifier, kept as a hash.</summary>
public sealed class HardwareIdentifier
{
    public string Kind { get; set; } = "";
    /// <summary>
    /// Only the hash of the identifier is stored, never the raw value.
    /// </summary>
    public string Hash { get; set; } = "";
    public string? Label { get; set; }
    /// <summary>True when the value looks synthetic.</summary>
    public bool Suspect { get; set; }
}

/// <summary>
/// One recorded launch of the game and the source that recorded it.
/// </summary>
public sealed class GameSession
{
    public DateTimeOffset StartedAt { get; set; }
    public string Source { get; set; } = "";
}

public sealed class GameInstallInfo
{
    public string? GtaPath { get; set; }
    /// <summary>Where this GTA V install came from (e.g. "Epic", "Steam" or "Rockstar").</summary>
    public string? GtaPlatform { get; set; }
    /// <summary>File version of GTA5.exe.</summary>
    public string? GtaExeVersion { get; set; }
    public string? FiveMPath { get; set; }
    public bool FiveMRunning { get; set; }

    /// <summary>Historical launch records only — never implies the game is running right now.</summary>
    public List<GameSession> Sessions { get; set; } = new();

    /// <summary>
    /// Whether GTA V is running.
    /// </summary>
    public bool GtaRunning { get; set; }
}

public sealed class ScanSummary
{
    public int RiskScore { get; set; }
    public RiskVerdict Verdict { get; set; }
    /// <summary>Short plain-language summary points.</summary>
    public List<string> Headlines { get; set; } = new();
    public int Critical { get; set; }
    public int High { get; set; }
    public int Medium { get; set; }
    public int Low { get; set; }
    public int Info { get; set; }
}

public sealed class ScanIntegrityInfo
{
    /// <summary>
    /// Also sent as the X-BelveVan-Version header.
    /// </summary>
    public string ScannerVersion { get; set; } = "";
    public bool DefinitionsSignatureValid { get; set; }
    public string DefinitionsVersion { get; set; } = "";
    public string DefinitionsSha256 { get; set; } = "";
    public string? ScannerSha256 { get; set; }
    /// <summary>"Standard" by default.</summary>
    public string ScanType { get; set; } = "Standard";
    public bool Elevated { get; set; }
    public bool Completed { get; set; }
    public bool PathsRedacted { get; set; }
    /// <summary>Signature (Base64) for this report.</summary>
    public string? ScannerSignature { get; set; }
    /// <summary>How many of this scan's hashes the server looked up.</summary>
    public int? ServerHashesChecked { get; set; }
    /// <summary>
    /// One-time challenge value for this scan.
    /// </summary>
    public string? Nonce { get; set; }
    /// <summary>Client clock minus server clock, in seconds.</summary>
    public int? ClockSkewSeconds { get; set; }
    public List<string> Warnings { get; set; } = new();
    public List<string> SelfChecks { get; set; } = new();
}
