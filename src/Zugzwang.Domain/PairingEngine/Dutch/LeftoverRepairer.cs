namespace Zugzwang.Domain.PairingEngine.Dutch;

/// <summary>
/// Derniers joueurs sans adversaire (ils se sont tous deja rencontres) : on defait une table deja
/// formee, en partant des scores les plus bas, pour former deux tables sans revanche.
/// </summary>
public static class LeftoverRepairer
{
    /// <summary>Modifie <paramref name="pairings"/> et renvoie les joueurs toujours sans adversaire.</summary>
    public static List<PlayerPairingCard> Repair(List<PairingAssignment> pairings, List<PlayerPairingCard> leftover, PairingContext context)
    {
        var lookup = context.Players.ToDictionary(p => p.PairingNumber);
        var remaining = leftover.ToList();

        while (remaining.Count >= 2 && TryUndoOneTable(pairings, remaining, lookup)) { }

        return remaining;
    }

    private static bool TryUndoOneTable(List<PairingAssignment> pairings, List<PlayerPairingCard> remaining, Dictionary<int, PlayerPairingCard> lookup)
    {
        foreach (var x in remaining)
        {
            foreach (var y in remaining.Where(y => y != x))
            {
                for (int i = pairings.Count - 1; i >= 0; i--)
                {
                    var a = lookup[pairings[i].WhitePairingNumber];
                    var b = lookup[pairings[i].BlackPairingNumber];
                    foreach (var (p, q) in new[] { (a, b), (b, a) })
                    {
                        if (x.HasPlayedAgainst(p.PairingNumber) || y.HasPlayedAgainst(q.PairingNumber))
                            continue;

                        pairings.RemoveAt(i);
                        foreach (var (u, v) in new[] { (x, p), (y, q) })
                        {
                            var (white, black) = ColorAssigner.AssignColors(u, v);
                            pairings.Add(new PairingAssignment { WhitePairingNumber = white, BlackPairingNumber = black });
                        }
                        remaining.Remove(x);
                        remaining.Remove(y);
                        return true;
                    }
                }
            }
        }
        return false;
    }
}
