// Espaces de noms que les écrans importent (RoundManager) sans encore en utiliser de type :
// un type public suffit à les faire exister.

namespace Zugzwang.Domain.Scoring
{
    /// <summary>Marque l'espace de noms des règles de score.</summary>
    public static class NamespaceMarker;
}

namespace Zugzwang.Domain.Results
{
    /// <summary>Marque l'espace de noms des résultats.</summary>
    public static class NamespaceMarker;
}

namespace Zugzwang.Domain.Exceptions
{
    /// <summary>Marque l'espace de noms des exceptions du domaine.</summary>
    public static class NamespaceMarker;
}
