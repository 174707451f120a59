using System.Globalization;
using Zugzwang.Domain.Entities;

namespace Zugzwang.Infrastructure.Helpers;

public static class PairingHelper
{
    /// <summary>Justification affichée de l'exemption : points accordés et Elo de l'exempt (ex. « 1 pt, Elo 1450 »).</summary>
    public static string FormatBalancedByeAudit(TournamentRegistration byeRegistration, decimal byeValue)
    {
        var points = byeValue == 0.5m ? "½" : byeValue.ToString("0.#", CultureInfo.InvariantCulture);
        return $"{points} pt, Elo {byeRegistration.GetTournamentElo()}";
    }
}
