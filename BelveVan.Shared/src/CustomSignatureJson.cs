using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveVan.Shared;

/// <summary>A custom file-content signature. The SHA-256 is the signature
/// key; the other fields are display metadata.</summary>
public sealed partial record CustomSignature(
    string Id,
    string Name,
    string Sha256,
    Severity Severity,
    string Scope);

/// <summary>
/// Where the scanner finds its latest build, the hash of that download, and
/// the minimum version it must run.
/// </summary>
public sealed record ScannerInfoResponse(
    string LatestVersion,
    string DownloadUrl,
    string Sha256,
    string MinimumVersion);

/// <summary>Scan report ingest reply.</summary>
public sealed record UploadReportResponse(
    string ScanId,
    bool Accepted,
    bool SignatureValid,
    string Message)
{
    /// <summary>
    /// Optional, and left out of the JSON entirely when null because ReportJson omits null members.
    /// </summary>
    public string? AppealUrl { get; init; }
}

/// <summary>Error envelope returned alongside every non-2xx response.</summary>
public sealed record ApiError(string Error);

/// <summary>
/// Canonical JSON for the wire: camelCase and null members omitted. Both ends
/// must serialise the report body *identically* for the signature to verify
/// after the round trip.
/// </summary>
public static class ReportJson
{
    /// <summary>
    /// Any change here changes the serialised bytes, so signatures break unless both ends change in
    /// step.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// For display only: its whitespace makes different bytes, so a signature computed over Options
    /// output will not verify against this text.
    /// </summary>
    public static readonly JsonSerializerOptions Indented = new(Options) { WriteIndented = true };
}

/// <summary>
/// HMAC-SHA256 over the exact body bytes, keyed with a base64 session key.
/// Verification compares in constant time.
/// </summary>
public static class ReportSignature
{
    public static string Compute(ReadOnlySpan<byte> body, string sessionKeyBase64)
    {
        // Throws FormatException when the session key is not valid base64.
        byte[] key = Convert.FromBase64String(sessionKeyBase64);
        return Convert.ToHexString(System.Security.Cryptography.HMACSHA256.HashData(key, body)).ToLowerInvariant();
    }

    public static bool Verify(ReadOnlySpan<byte> body, string sessionKeyBase64, string signatureHex)
    {
        // A blank signature is rejected without computing the HMAC.
        if (string.IsNullOrWhiteSpace(signatureHex))
            return false;
        byte[] expected = System.Text.Encoding.ASCII.GetBytes(Compute(body, sessionKeyBase64));
        // Trimmed and lowercased so that uppercase hex or surrounding whitespace from the sender
        // still matches. FixedTimeEquals returns false on a length mismatch rather than throwing.
        byte[] provided = System.Text.Encoding.ASCII.GetBytes(signatureHex.Trim().ToLowerInvariant());
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(expected, provided);
    }
}
