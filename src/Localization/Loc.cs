using JalriRel.Services;

namespace JalriRel.Localization;

/// <summary>
/// Helper statique pour les chaînes localisées.
/// Raccourci d'usage : <c>Loc.T("btnConnect")</c>
/// </summary>
public static class Loc
{
    /// <summary>Retourne la chaîne localisée pour la clé donnée.</summary>
    public static string T(string key) =>
        LocalizationService.Instance.GetString(key);

    /// <summary>Retourne la chaîne localisée formatée avec des arguments.</summary>
    public static string F(string key, params object[] args) =>
        LocalizationService.Instance.Format(key, args);
}
