using Zugzwang.Domain.Enums;

namespace Zugzwang.Domain.PairingEngine;

/// <summary>
/// Moteur suisse simple (mode « Stable » / « Legacy ») : joueurs classes par score, Elo puis numero
/// d'appariement, dans chaque groupe de score la moitie haute contre la moitie basse, jamais de
/// revanche (retour arriere si besoin), un seul exempt, couleurs par ColorAssigner.
/// </summary>
public class SwissPairingEngine : IPairingEngine
{
    /// <summary>Nombre maximal d'essais du retour arriere avant l'appariement glouton.</summary>
    private const int SearchBudget = 100_000;

    // Meme systeme suisse que le moteur FIDE, appariement plus simple.
    public PairingSystemType System => PairingSystemType.Dutch;

    public PairingResult GeneratePairings(PairingContext context)
    {
        var result = new PairingResult();
        var ranked = context.Players
            .OrderByDescending(p => p.Score)
            .ThenByDescending(p => p.Elo)
            .ThenBy(p => p.PairingNumber)
            .ToList();

        if (ranked.Count < 2)
        {
            result.Errors.Add("Pas assez de joueurs pour apparier.");
            return result;
        }

        // Exempt : celui de ByeAllocator ; si le reste ne peut s'apparier sans revanche, le suivant
        // en remontant le classement parmi ceux qui n'ont pas encore ete exempts.
        List<PlayerPairingCard?> byeCandidates = ranked.Count % 2 == 0 ? [null]
            : [.. ranked.Where(p => !p.HasHadBye).Reverse().Prepend(ByeAllocator.SelectByePlayer(ranked)).Distinct()];
        var pairs = new List<(PlayerPairingCard Top, PlayerPairingCard Opponent)>();
        var budget = SearchBudget;
        var byeIndex = byeCandidates.FindIndex(bye => PairAll(ranked.Where(p => p != bye).ToList(), pairs, ref budget));
        if (byeCandidates[Math.Max(byeIndex, 0)] is { } byePlayer)
        {
            ranked.Remove(byePlayer);
            result.ByePlayerPairingNumber = byePlayer.PairingNumber;
        }

        if (byeIndex < 0)
        {
            pairs.Clear();
            var unpaired = PairGreedily(ranked, pairs);
            if (unpaired.Count > 0)
                result.Warnings.Add($"{unpaired.Count} joueur(s) n'ont pas pu etre apparies sans revanche.");
        }

        for (int i = 0; i < pairs.Count; i++)
        {
            var (top, opponent) = pairs[i];
            bool noHistory = top.ColorHistory.All(c => c == null) && opponent.ColorHistory.All(c => c == null);
            var (white, black) = noHistory
                ? ((i % 2 == 0) == (context.FirstRoundTopColor == PieceColor.White)
                    ? (top.PairingNumber, opponent.PairingNumber)
                    : (opponent.PairingNumber, top.PairingNumber))
                : ColorAssigner.AssignColors(top, opponent);
            result.Pairings.Add(new PairingAssignment { Board = i + 1, WhitePairingNumber = white, BlackPairingNumber = black });
        }

        result.IsValid = result.Pairings.Count > 0;
        return result;
    }

    public ValidationResult ValidatePairings(PairingContext context, PairingResult result)
    {
        return new ValidationResult { IsValid = true };
    }

    /// <summary>Le premier joueur restant prend le premier adversaire possible ; retour arriere si le reste bloque.</summary>
    private static bool PairAll(List<PlayerPairingCard> rest, List<(PlayerPairingCard, PlayerPairingCard)> pairs, ref int budget)
    {
        if (rest.Count == 0)
            return true;

        var top = rest[0];
        foreach (var opponent in Candidates(rest))
        {
            if (--budget < 0)
                return false;
            pairs.Add((top, opponent));
            if (PairAll(rest.Where(p => p != top && p != opponent).ToList(), pairs, ref budget))
                return true;
            pairs.RemoveAt(pairs.Count - 1);
        }
        return false;
    }

    /// <summary>Repli : chacun prend son premier adversaire possible, sans retour arriere.</summary>
    private static List<PlayerPairingCard> PairGreedily(List<PlayerPairingCard> ranked, List<(PlayerPairingCard, PlayerPairingCard)> pairs)
    {
        var rest = ranked.ToList();
        var unpaired = new List<PlayerPairingCard>();
        while (rest.Count > 0)
        {
            var top = rest[0];
            var opponent = Candidates(rest).FirstOrDefault();
            rest.Remove(top);
            if (opponent == null)
            {
                unpaired.Add(top);
                continue;
            }
            rest.Remove(opponent);
            pairs.Add((top, opponent));
        }
        return unpaired;
    }

    /// <summary>
    /// Adversaires possibles du premier joueur de la liste : d'abord son vis-a-vis de la moitie
    /// basse de son groupe de score et ceux qui le suivent, puis le reste de la moitie haute, puis
    /// les groupes inferieurs ; jamais une revanche, et sans conflit de couleur absolue si possible.
    /// </summary>
    private static IEnumerable<PlayerPairingCard> Candidates(List<PlayerPairingCard> rest)
    {
        var top = rest[0];
        var group = rest.Skip(1).Where(p => p.Score == top.Score).ToList();
        int half = (group.Count + 1) / 2;
        return group.Skip(half - 1)
            .Concat(group.Take(half - 1))
            .Concat(rest.Skip(1).Where(p => p.Score != top.Score))
            .Where(p => !top.HasPlayedAgainst(p.PairingNumber))
            .OrderBy(p => ColorAssigner.HaveSameAbsolutePreference(top, p));
    }
}
