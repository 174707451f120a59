using Zugzwang.Domain.Enums;

namespace Zugzwang.Domain.PairingEngine;

/// <summary>
/// Attribution des couleurs d'une table selon l'historique des couleurs (systeme suisse FIDE) :
/// on egalise le nombre de Blancs et de Noirs, on alterne, et jamais trois fois la meme
/// couleur de suite ni un ecart de plus de deux quand on peut l'eviter.
/// </summary>
public static class ColorAssigner
{
    /// <summary>
    /// Preference de couleur et sa force : 4 absolue (ecart de couleurs de 2), 3 absolue
    /// (deux fois la meme couleur de suite), 2 forte (ecart de 1), 1 legere (alternance), 0 aucune.
    /// </summary>
    public static (PieceColor? Color, int Strength) GetPreference(IReadOnlyList<PieceColor?> colorHistory)
    {
        var played = colorHistory.Where(c => c != null).Select(c => c!.Value).ToList();
        if (played.Count == 0)
            return (null, 0);

        int difference = played.Count(c => c == PieceColor.White) - played.Count(c => c == PieceColor.Black);
        var other = Opposite(played[^1]);

        if (difference > 1) return (PieceColor.Black, 4);
        if (difference < -1) return (PieceColor.White, 4);
        if (played.Count >= 2 && played[^2] == played[^1]) return (other, 3);
        if (difference == 1) return (PieceColor.Black, 2);
        if (difference == -1) return (PieceColor.White, 2);
        return (other, 1);
    }

    /// <summary>Les deux joueurs exigent absolument la meme couleur : l'un des deux serait lese.</summary>
    public static bool HaveSameAbsolutePreference(PlayerPairingCard a, PlayerPairingCard b)
    {
        var (colorA, strengthA) = GetPreference(a.ColorHistory);
        var (colorB, strengthB) = GetPreference(b.ColorHistory);
        return colorA != null && colorA == colorB && strengthA >= 3 && strengthB >= 3;
    }

    /// <summary>Renvoie les numeros d'appariement (Blancs, Noirs) de la table a contre b.</summary>
    public static (int White, int Black) AssignColors(PlayerPairingCard a, PlayerPairingCard b)
    {
        var (colorA, strengthA) = GetPreference(a.ColorHistory);
        var (colorB, strengthB) = GetPreference(b.ColorHistory);
        bool aRanksHigher = a.Score > b.Score || (a.Score == b.Score && a.PairingNumber < b.PairingNumber);

        PieceColor aGets;
        if (colorA != null && colorA != colorB)
            aGets = colorA.Value;                               // preferences compatibles, ou seul a en a une
        else if (colorA == null && colorB != null)
            aGets = Opposite(colorB.Value);
        else if (colorA == null)
            aGets = aRanksHigher ? PieceColor.White : PieceColor.Black;
        else if (strengthA != strengthB)
            aGets = strengthA > strengthB ? colorA.Value : Opposite(colorA.Value);   // la preference la plus forte
        else
            aGets = AlternateFromLastDifference(a, b) ?? (aRanksHigher ? colorA.Value : Opposite(colorA.Value));

        return aGets == PieceColor.White ? (a.PairingNumber, b.PairingNumber) : (b.PairingNumber, a.PairingNumber);
    }

    /// <summary>Derniere ronde ou les deux joueurs ont eu des couleurs differentes : on les inverse.</summary>
    private static PieceColor? AlternateFromLastDifference(PlayerPairingCard a, PlayerPairingCard b)
    {
        for (int i = Math.Min(a.ColorHistory.Count, b.ColorHistory.Count) - 1; i >= 0; i--)
        {
            if (a.ColorHistory[i] is { } ca && b.ColorHistory[i] is { } cb && ca != cb)
                return Opposite(ca);
        }
        return null;
    }

    private static PieceColor Opposite(PieceColor color)
        => color == PieceColor.White ? PieceColor.Black : PieceColor.White;
}
