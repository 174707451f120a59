namespace Zugzwang.Domain.PairingEngine.Dutch;

/// <summary>
/// Genere les variantes d'echange actif entre S1 (upper) et S2 (lower).
/// S1 = moitie superieure du bracket, S2 = moitie inferieure.
/// Apres chaque echange, S1 et S2 sont retries par numero d'appariement.
/// </summary>
public static class ExchangeGenerator
{
    /// <summary>
    /// Single exchanges are yielded before double ones. Enumeration is lazy, so a caller can stop
    /// at the first acceptable variant.
    /// </summary>
    public static IEnumerable<(List<PlayerPairingCard> S1, List<PlayerPairingCard> S2)> GenerateExchanges(
        List<PlayerPairingCard> s1, List<PlayerPairingCard> s2)
    {
        // With an even total, S1[0] never leaves S1. An odd total lets it take part.
        bool isOdd = (s1.Count + s2.Count) % 2 == 1;

        foreach (var exchange in GenerateSingleExchanges(s1, s2, isOdd))
            yield return exchange;

        foreach (var exchange in GenerateDoubleExchanges(s1, s2, isOdd))
            yield return exchange;
    }

    /// <summary>
    /// Echange simple : SingleOrder + FirstHomogenous.
    /// Un joueur de S1 est echange avec un joueur de S2.
    /// Tri : par distance (FirstHomogenous), puis index S1 decroissant.
    /// </summary>
    private static IEnumerable<(List<PlayerPairingCard> S1, List<PlayerPairingCard> S2)> GenerateSingleExchanges(
        List<PlayerPairingCard> s1, List<PlayerPairingCard> s2, bool isOdd)
    {
        int s1Skip = isOdd ? 0 : 1;
        // The last S2 player is never exchanged, and an S2 of one player yields no candidate.
        int s2Skip = s2.Count - 1;

        var candidates = new List<(int S1Idx, int S2Idx, int Distance)>();

        // SingleOrder descending : s1Index goes from high to low
        for (int s1Index = s1.Count - 1; s1Index >= s1Skip; s1Index--)
        {
            for (int s2Index = 0; s2Index < s2Skip; s2Index++)
            {
                // Counts positions across the S1/S2 boundary. With 4 players in S1, S1[3] with
                // S2[0] gives 1, and S1[2] with S2[1] gives 3.
                int distance = Math.Abs((s1.Count - 1) - s1Index + s2Index) + 1;
                candidates.Add((s1Index, s2Index, distance));
            }
        }

        // FirstHomogenous : tri par distance croissante, puis index S1 decroissant
        var sorted = candidates
            .OrderBy(c => c.Distance)
            .ThenByDescending(c => c.S1Idx);

        foreach (var (s1Idx, s2Idx, _) in sorted)
        {
            // Copies, so the input lists stay untouched and each variant stands on its own.
            var newS1 = new List<PlayerPairingCard>(s1);
            var newS2 = new List<PlayerPairingCard>(s2);

            // Echanger : le joueur de S1 a cet index prend la place du joueur de S2 a s2Idx, vice versa
            var temp = newS1[s1Idx];
            newS1[s1Idx] = newS2[s2Idx];
            newS2[s2Idx] = temp;

            // Retrier par numero d'appariement apres echange
            newS1.Sort(CompareByPairingNumber);
            newS2.Sort(CompareByPairingNumber);

            yield return (newS1, newS2);
        }
    }

    /// <summary>
    /// Double echange, trie par distance croissante.
    /// Deux paires de joueurs echangent simultanement leurs places :
    ///   S1[j] <-> S2[x]
    ///   S1[i] <-> S2[y]
    /// </summary>
    private static IEnumerable<(List<PlayerPairingCard> S1, List<PlayerPairingCard> S2)> GenerateDoubleExchanges(
        List<PlayerPairingCard> s1, List<PlayerPairingCard> s2, bool isOdd)
    {
        int s1Skip = isOdd ? 0 : 1;
        int s2Skip = s2.Count - 1;

        var candidates = new List<(int S1I, int S1J, int S2X, int S2Y, int Distance)>();

        for (int s1i = s1.Count - 1; s1i >= s1Skip; s1i--)
        {
            for (int s1j = s1i - 1; s1j >= s1Skip; s1j--)
            {
                for (int s2x = 0; s2x < s2Skip; s2x++)
                {
                    for (int s2y = s2x + 1; s2y < s2Skip; s2y++)
                    {
                        // E.g. S1[3] with S2[0] and S1[2] with S2[1] gives |3-0| + |2-1| = 4.
                        int distance = Math.Abs(s1i - s2x) + Math.Abs(s1j - s2y);
                        candidates.Add((s1i, s1j, s2x, s2y, distance));
                    }
                }
            }
        }

        var sorted = candidates
            .OrderBy(c => c.Distance);

        foreach (var (s1i, s1j, s2x, s2y, _) in sorted)
        {
            var newS1 = new List<PlayerPairingCard>(s1);
            var newS2 = new List<PlayerPairingCard>(s2);

            // S1[j] <-> S2[x]
            var tmpJ = newS1[s1j];
            newS1[s1j] = newS2[s2x];
            newS2[s2x] = tmpJ;

            // S1[i] <-> S2[y]
            var tmpI = newS1[s1i];
            newS1[s1i] = newS2[s2y];
            newS2[s2y] = tmpI;

            // Retrier par numero d'appariement apres les deux echanges
            newS1.Sort(CompareByPairingNumber);
            newS2.Sort(CompareByPairingNumber);

            yield return (newS1, newS2);
        }
    }

    private static int CompareByPairingNumber(PlayerPairingCard a, PlayerPairingCard b)
        => a.PairingNumber.CompareTo(b.PairingNumber);
}
