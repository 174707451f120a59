namespace Zugzwang.Domain.PairingEngine;

/// <summary>
/// Tables de Berger (toutes rondes, FIDE C.05 annexe 1) : chaque joueur rencontre chaque autre
/// une fois (deux fois en aller-retour, couleurs inversees au retour). Nombre impair : le joueur
/// qui rencontrerait le numero fictif n+1 est exempt.
/// </summary>
public static class BergerTable
{
    /// <summary>Une ronde par element, tables numerotees, numeros d'appariement 1..playerCount.</summary>
    public static List<PairingResult> Generate(int playerCount, bool doubleRoundRobin = false)
    {
        int n = playerCount % 2 == 0 ? playerCount : playerCount + 1;
        int cycle = n - 1;
        var rounds = new List<PairingResult>();

        for (int r = 1; r <= cycle; r++)
        {
            // Adversaire du numero n a la ronde r : le joueur i tel que 2i - 2 = r - 1 (modulo n - 1).
            int pivot = Enumerable.Range(1, cycle).First(i => (2 * i - 2) % cycle == r - 1);
            var round = new PairingResult { IsValid = true };

            if (n > playerCount)
                round.ByePlayerPairingNumber = pivot;
            else if (r % 2 == 1)
                round.Pairings.Add(new PairingAssignment { WhitePairingNumber = pivot, BlackPairingNumber = n });
            else
                round.Pairings.Add(new PairingAssignment { WhitePairingNumber = n, BlackPairingNumber = pivot });

            for (int k = 1; k < n / 2; k++)
            {
                int a = (pivot - 1 + k) % cycle + 1;
                int b = (pivot - 1 - k + cycle) % cycle + 1;
                // Somme impaire : le plus petit numero a les Blancs ; somme paire : le plus grand.
                bool lowerWhite = (a + b) % 2 == 1;
                int low = Math.Min(a, b), high = Math.Max(a, b);
                round.Pairings.Add(lowerWhite
                    ? new PairingAssignment { WhitePairingNumber = low, BlackPairingNumber = high }
                    : new PairingAssignment { WhitePairingNumber = high, BlackPairingNumber = low });
            }

            for (int i = 0; i < round.Pairings.Count; i++)
                round.Pairings[i].Board = i + 1;
            rounds.Add(round);
        }

        if (doubleRoundRobin)
        {
            rounds.AddRange(rounds.ToList().Select(first => new PairingResult
            {
                IsValid = true,
                ByePlayerPairingNumber = first.ByePlayerPairingNumber,
                Pairings = first.Pairings.Select(p => new PairingAssignment
                {
                    Board = p.Board,
                    WhitePairingNumber = p.BlackPairingNumber,
                    BlackPairingNumber = p.WhitePairingNumber
                }).ToList()
            }));
        }

        return rounds;
    }
}
