using System.Text.Json.Serialization;

namespace BelveVan.Shared;

public enum ScanType { FullScan, MiniScan, FileScan }
/// <summary>
/// Inserting or reordering members shifts the underlying numeric values of every later member.
/// </summary>
public enum ScanState { Created, ScreenShareDownloaded, FilesSigned, Running, AnomalyReview, ConsentAccepted, Completed, Expired, Cancelled, Error }
public enum EvidenceSeverity { Safe, Suspicious, Found }

public sealed record AuthorizeScanRequest(string Pin, string ScannerVersion, string MachineName, string HardwareId)
{
    // A scanner launched from a link sends the link code and its own binary
    // SHA-256 instead of a Pin.
    public string? LinkCode { get; init; }
    public string? ScannerSha256 { get; init; }
    // Whether the supplied hash matches a trusted build.
    public bool ServerHashMatch { get; init; }
}
/// <summary>
/// State is a plain string rather than ScanState, so deserializing it does not check it against the
/// enum's members.
/// </summary>
public sealed record ScanStateRequest(string State);

/// <summary>
/// ScanType is carried as a string here, not as the ScanType enum, in both this record and
/// AuthorizeScanResponse.
/// </summary>
public sealed record ScanLinkInfo(
    string ServerName,
    bool ServerVerified,
    string? ServerLogoUrl,
    string ScanType,
    DateTimeOffset ExpiresAt,
    bool Used,
    IReadOnlyList<string> Consent)
{
    public string? CheckCode { get; init; }
}

public sealed record AuthorizeScanResponse(
    string ScanId,
    string Token,
    string SessionKey,
    DateTimeOffset ExpiresAt,
    string ServerName,
    string PlayerName,
    string ScanType,
    IReadOnlyList<string> Consent)
{
    /// <summary>
    /// These init-only members sit outside the constructor. When one is absent from the JSON it
    /// stays null, or false or 0 for value types, so RetentionDays reads as 0 days.
    /// </summary>
    public string? Plan { get; init; }

    public string? Nonce { get; init; }

    // Server clock at issue time.
    public DateTimeOffset? ServerTimeUtc { get; init; }

    // Server-controlled branding for the consent screen, and the
    // data-retention period (days) the consent screen states.
    public bool ServerVerified { get; init; }
    public string? ServerLogoUrl { get; init; }
    public string? BrandColor { get; init; }
    public int RetentionDays { get; init; }
    public string? PrivacyUrl { get; init; }

    public IReadOnlyList<CustomSignature>? CustomSignatures { get; init; }

    /// <summary>
    /// Definitions and DefinitionsSignature travel as a pair. Either one may be null independently
    /// of the other.
    /// </summary>
    public string? Definitions { get; init; }
    public string? DefinitionsSignature { get; init; }
}

public sealed partial record CustomSignature
{
    public string? Path { get; init; }
    public string? NamePattern { get; init; }
    public string? Note { get; init; }
}
