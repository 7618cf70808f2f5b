namespace BelveVan.Core.Detection;

/// <summary>
/// An indicator that matched, with what it matched on ("file name", "SHA-256", "website", …) and
/// the value that matched.
/// </summary>
public sealed record IndicatorMatch(Indicator Indicator, string MatchedOn, string? MatchedValue)
{
    /// <summary>
    /// One sentence for a finding's reason, e.g. The known cheat "X" is recognized by the file
    /// name "x.exe".
    /// </summary>
    public string Describe() =>
        $"The known {Indicator.Type} \"{Indicator.Name}\" is recognized by the {MatchedOn}" +
        (string.IsNullOrEmpty(MatchedValue) ? "." : $" \"{MatchedValue}\".");
}
