namespace Zugzwang.SharedUI.Components;

/// <summary>Couleurs nommées de la charte (nuancier « Cloud »).</summary>
public static class CloudPalette
{
    /// <summary>Gris coton, pour les icônes discrètes (verrou, chevron).</summary>
    public const string Coton400E = "#9aa3ad";
}
