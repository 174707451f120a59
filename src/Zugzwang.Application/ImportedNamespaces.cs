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

namespace Zugzwang.Application.Presenters
{
    /// <summary>Marque l'espace de noms des présentateurs.</summary>
    public static class NamespaceMarker;
}

namespace Zugzwang.Application.Features.Tournaments.Actions
{
    /// <summary>Marque l'espace de noms des actions sur les tournois.</summary>
    public static class NamespaceMarker;
}

namespace Zugzwang.Application.Services.OnlineRegistration
{
    /// <summary>Marque l'espace de noms de l'inscription en ligne.</summary>
    public static class NamespaceMarker;
}
