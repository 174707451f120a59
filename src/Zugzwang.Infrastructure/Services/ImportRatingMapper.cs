/*
 * Writes a positive imported rating onto a player, choosing FIDE or national fields by source and
 * the rapid, blitz or standard field by cadence.
 */
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;

namespace Zugzwang.Infrastructure.Services;

public static class ImportRatingMapper
{
    public static void ApplyTournamentRating(Player p, int? rating, TournamentType cadence, bool isFideSource)
    {
        // Null, zero or negative ratings leave the player unchanged.
        if (rating == null || rating.Value <= 0) return;
        var r = rating.Value;

        if (isFideSource)
        {
            switch (cadence)
            {
                // ??= fills only a null field, so a rating already on the player is kept.
                case TournamentType.Rapid: p.EloRapid ??= r; break;
                case TournamentType.Blitz: p.EloBlitz ??= r; break;
                // Any cadence other than Rapid or Blitz goes to the standard field.
                default: p.EloStandard ??= r; break;
            }

        }
        else
        {
            switch (cadence)
            {
                case TournamentType.Rapid: p.NationalRatingRapid ??= r; break;
                case TournamentType.Blitz: p.NationalRatingBlitz ??= r; break;
                default: p.NationalRating ??= r; break;
            }
        }
    }
}
