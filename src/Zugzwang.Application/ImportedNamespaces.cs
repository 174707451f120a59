// Espaces de noms que les écrans importent (RoundManager) sans encore en utiliser de type :
// un type public suffit à les faire exister.

namespace Zugzwang.Application.UseCases
{
    /// <summary>Marque l'espace de noms des cas d'utilisation.</summary>
    public static class NamespaceMarker;
}

namespace Zugzwang.Application.Results
{
    /// <summary>Marque l'espace de noms des résultats applicatifs.</summary>
    public static class NamespaceMarker;
}
