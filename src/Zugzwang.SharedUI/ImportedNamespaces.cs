// Espaces de noms que les écrans importent sans encore en utiliser de type :
// un type public suffit à les faire exister.

namespace Zugzwang.SharedUI.Components.Dialogs
{
    /// <summary>Marque l'espace de noms des boîtes de dialogue.</summary>
    public static class NamespaceMarker;
}

namespace Zugzwang.SharedUI.Extensions
{
    /// <summary>Marque l'espace de noms des extensions de l'interface.</summary>
    public static class NamespaceMarker;
}
