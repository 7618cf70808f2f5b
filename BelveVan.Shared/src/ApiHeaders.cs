namespace BelveVan.Shared;

/// <summary>
/// HTTP headers that travel around a scan report's JSON envelope rather than inside it.
/// </summary>
public static class ApiHeaders
{
    /// <summary>Signature (Base64) over the report body.</summary>
    public const string ReportSignature = "X-BelveVan-Signature";

    /// <summary>
    /// Sent alongside the report rather than inside its body.
    /// </summary>
    public const string ScannerVersion = "X-BelveVan-Version";
}
