using JalriRel.Models;

namespace JalriRel.Services;

public static class AutomateSidPatternFormatter
{
    /// <summary>Préfixe + numéro complété de zéros à gauche + suffixe, ex. SID0007.</summary>
    public static string FormatSid(AutomateRandomResultsScenarioOptions options, long number) =>
        options.SampleIdPrefix + number.ToString("D" + Math.Clamp(options.SidNumberPadWidth, 0, 32)) + options.SampleIdSuffix;
}
