namespace Zugzwang.SharedUI.Components;

/// <summary>Icônes Tabler (tracés au trait, 24 x 24) pour le paramètre Icon des composants MudBlazor.</summary>
public static class TablerIcons
{
    private static string Stroke(string paths) =>
        "<g fill=\"none\" stroke=\"currentColor\" stroke-width=\"2\" stroke-linecap=\"round\" stroke-linejoin=\"round\">" + paths + "</g>";

    /// <summary>Échiquier (vue par tables).</summary>
    public static readonly string BoardVs = Stroke(
        "<path d=\"M4 4h16v16h-16z\"/><path d=\"M4 12h16\"/><path d=\"M12 4v16\"/><path d=\"M4 4h8v8h-8z\" fill=\"currentColor\"/><path d=\"M12 12h8v8h-8z\" fill=\"currentColor\"/>");

    /// <summary>Flèches de tri (liste alphabétique).</summary>
    public static readonly string Sortable = Stroke("<path d=\"M3 9l4 -4l4 4m-4 -4v14\"/><path d=\"M21 15l-4 4l-4 -4m4 4v-14\"/>");

    /// <summary>Joueur à retirer.</summary>
    public static readonly string UserMinus = Stroke(
        "<path d=\"M8 7a4 4 0 1 0 8 0a4 4 0 0 0 -8 0\"/><path d=\"M6 21v-2a4 4 0 0 1 4 -4h4\"/><path d=\"M16 19h6\"/>");

    /// <summary>Coupe (prix).</summary>
    public static readonly string Trophy = Stroke(
        "<path d=\"M8 21l8 0\"/><path d=\"M12 17l0 4\"/><path d=\"M7 4l10 0\"/><path d=\"M17 4v8a5 5 0 0 1 -10 0v-8\"/>" +
        "<path d=\"M3 9a2 2 0 1 0 4 0a2 2 0 1 0 -4 0\"/><path d=\"M17 9a2 2 0 1 0 4 0a2 2 0 1 0 -4 0\"/>");
}
