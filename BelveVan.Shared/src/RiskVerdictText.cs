/*
 * Maps a risk verdict to a short display label and a one-sentence explanation; both methods are
 * stateless switches.
 */
namespace BelveVan.Shared;

/// <summary>
/// Display labels and descriptions for the final risk verdicts.
/// </summary>
public static class RiskVerdictText
{
    /// <summary>
    /// Only LowRisk and CheatDetected differ from the member name; an undefined value such as
    /// (RiskVerdict)9 falls back to ToString and shows as "9".
    /// </summary>
    public static string Label(RiskVerdict v) => v switch
    {
        RiskVerdict.Safe          => "Safe",
        RiskVerdict.LowRisk       => "Low Risk",
        RiskVerdict.Suspicious    => "Suspicious",
        RiskVerdict.Critical      => "Critical",
        RiskVerdict.CheatDetected => "Cheat Detected",
        _                         => v.ToString()
    };

    /// <summary>
    /// An undefined value yields an empty string rather than throwing.
    /// </summary>
    public static string Explain(RiskVerdict v) => v switch
    {
        RiskVerdict.Safe          => "No meaningful cheat indicators were found.",
        RiskVerdict.LowRisk       => "Only weak or explainable signals were found.",
        RiskVerdict.Suspicious    => "Several indicators were found; staff should review this report.",
        RiskVerdict.Critical      => "Strong evidence or heavy trace-cleaning was found; staff review required.",
        RiskVerdict.CheatDetected => "A verified cheat indicator matched (hash, content signature or multi-source correlation). Final decision is made by staff.",
        _                         => ""
    };
}
