namespace BelveVan.Core.Scanning;

/// <summary>
/// Where a scan is through, reported as it runs.
/// </summary>
public sealed class ScanProgress
{
    public string Module { get; init; } = "";

    public string Description { get; init; } = "";

    public int Index { get; init; }

    public int Total { get; init; }

    /// <summary>
    /// This is zero when Total is zero, so a step of unknown size never divides by zero.
    /// </summary>
    public double Fraction => Total == 0 ? 0 : (double)Index / Total;
}
