namespace Zugzwang.Domain.Enums;

/// <summary>
/// Titre FIDE. L'ordre des valeurs sert de clé de tri (GM d'abord) ;
/// « sans titre » vaut 99, défaut du schéma.
/// </summary>
public enum FideTitle
{
    GM = 0,
    IM = 1,
    WGM = 2,
    FM = 3,
    WIM = 4,
    CM = 5,
    WFM = 6,
    WCM = 7,
    None = 99,
}
