namespace Zugzwang.Domain.Enums;

public enum TeamCompositionMode
{
    /// <summary>Échiquier dérivé du rang d'inscription.</summary>
    AutoByRank = 0,
    /// <summary>Équipe d'un club, composition donnée dans le dossier d'engagement.</summary>
    Club = 1,
}
