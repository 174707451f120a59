namespace Zugzwang.Domain.Enums;

public enum AgeCategorySystem
{
    None = 0,
    /// <summary>Catégories FFE : U8 … U20, Sen, S50, S65.</summary>
    Ffe = 1,
    /// <summary>Catégories propres au tournoi (Tournament.CustomAgeCategories).</summary>
    Custom = 2,
}
