using Zugzwang.Domain.Entities;
using Zugzwang.Domain.PairingEngine.Team;

namespace Zugzwang.Application.Services;

/// <summary>
/// Builds team-match views from individual games. A game counts only when both of its players are
/// members of some team.
/// </summary>
public static class TeamMatchGrouper
{
    public sealed record TeamMatchSummary(
        Guid TeamWhiteId,
        Guid TeamBlackId,
        string TeamWhiteName,
        string TeamBlackName,
        decimal PointsWhite,
        decimal PointsBlack,
        TeamMatchOutcome Outcome,
        int MinBoard,
        int MaxBoard,
        IReadOnlyList<Game> Games)
    {
        /// <summary>Équipe qui a les Blancs au premier échiquier de la rencontre, et son adversaire.</summary>
        public required Team Team1 { get; init; }
        /// <summary>
        /// Team1 and Team2 follow the same sides as TeamWhiteId and TeamBlackId.
        /// </summary>
        public required Team Team2 { get; init; }

        /// <summary>
        /// Whole scores print without decimals, e.g. 3 and 1 give "3 - 1", while 2.5 and 1.5 give
        /// "2.5 - 1.5" with a dot in every culture.
        /// </summary>
        public string ScoreDisplay =>
            FormatScore(PointsWhite) + " - " + FormatScore(PointsBlack);

        private static string FormatScore(decimal s) =>
            s == Math.Floor(s)
                ? s.ToString("0")
                : s.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
    }

    // Groups the round's games by team pairing. Each summary points at the concrete games so the
    // caller can show per-board detail.
    // Returns empty list if the tournament isn't a team tournament or no games reference team registrations.
    public static List<TeamMatchSummary> Build(
        Zugzwang.Domain.Entities.Tournament tournament,
        Zugzwang.Domain.Entities.Round round)
    {
        // A non-team tournament has no team matches to show.
        if (tournament is null || !tournament.IsTeamTournament) return [];

        // Build a lookup: registration id → team id.
        var regToTeam = new Dictionary<Guid, Guid>();
        foreach (var team in tournament.Teams)
            foreach (var m in team.Members)
                regToTeam[m.Id] = team.Id;

        // No team has members, so no game can be attributed to a team.
        if (regToTeam.Count == 0) return [];

        var teamById = tournament.Teams.ToDictionary(t => t.Id, t => t);

        // Group the round's games by (teamWhiteId, teamBlackId) canonically sorted so the match
        // doesn't flip when colors flip.
        var byPair = new Dictionary<(Guid A, Guid B), List<Game>>();
        foreach (var g in round.Games)
        {
            // Skips games where one side plays for no team.
            if (!regToTeam.TryGetValue(g.WhiteRegistrationId, out var tWhite)) continue;
            if (!regToTeam.TryGetValue(g.BlackRegistrationId, out var tBlack)) continue;
            // Orders the two team ids so that A-vs-B and B-vs-A fall in the same group, e.g.
            // boards where the colours alternate inside one match.
            var key = tWhite.CompareTo(tBlack) < 0 ? (tWhite, tBlack) : (tBlack, tWhite);
            if (!byPair.TryGetValue(key, out var list)) byPair[key] = list = [];
            list.Add(g);
        }

        var summaries = new List<TeamMatchSummary>(byPair.Count);
        // Matches come out by their lowest board, so the match on boards 1-4 precedes the one on
        // boards 5-8.
        foreach (var kvp in byPair.OrderBy(x => x.Value.Min(g => g.Board)))
        {
            var games = kvp.Value.OrderBy(g => g.Board).ToList();
            // Determine which team was White in the first game so the canonical key tells us
            // which team sits where. Using `kvp.Key.A` naively is wrong because key.A may be the
            // Black team of the first game.
            var first = games[0];
            if (!regToTeam.TryGetValue(first.WhiteRegistrationId, out var whiteTeamId)) continue;
            // The team not White on the first board is the other half of the key.
            var otherId = whiteTeamId == kvp.Key.A ? kvp.Key.B : kvp.Key.A;
            var whiteTeam = teamById.GetValueOrDefault(whiteTeamId);
            var blackTeam = teamById.GetValueOrDefault(otherId);
            var whiteMembers = whiteTeam?.Members.Select(m => m.Id).ToHashSet() ?? [];
            var blackMembers = blackTeam?.Members.Select(m => m.Id).ToHashSet() ?? [];

            // Each side's registration ids are passed along with the games, so points can be
            // credited to a team and not to a colour.
            var (pW, pB, _) = TeamMatchResultCalculator.Compute(games, whiteMembers, blackMembers);
            var outcome = TeamMatchResultCalculator.GetOutcome(games);
            var minB = games.Min(g => g.Board);
            var maxB = games.Max(g => g.Board);
            summaries.Add(new TeamMatchSummary(
                whiteTeamId, otherId,
                whiteTeam?.Name ?? "?", blackTeam?.Name ?? "?",
                pW, pB, outcome, minB, maxB, games)
            {
                Team1 = teamById[whiteTeamId], Team2 = teamById[otherId],
            });
        }
        return summaries;
    }

    // Returns a French label for a knockout team round. Empty for rounds before the knockout phase.
    public static string GetKnockoutRoundLabel(
        Zugzwang.Domain.Entities.Tournament tournament,
        Zugzwang.Domain.Entities.Round round)
    {
        if (tournament is null || !tournament.IsTeamTournament) return string.Empty;
        // Rounds up to and including KnockoutAfterRound are preliminary, e.g. with
        // KnockoutAfterRound = 5, round 6 is the first knockout round.
        if (tournament.KnockoutAfterRound is null || round.RoundNumber <= tournament.KnockoutAfterRound)
            return string.Empty;

        var matches = Build(tournament, round);
        if (matches.Count == 0) return "Phase finale";

        var teamById = tournament.Teams.ToDictionary(t => t.Id, t => t);
        // Matches are counted per category of the White team, and the largest count names the
        // stage, e.g. counts of 2 and 1 give "Demi-finales".
        var perCategoryCounts = matches
            .GroupBy(m => teamById.GetValueOrDefault(m.TeamWhiteId)?.CategoryName ?? string.Empty)
            .Select(g => g.Count())
            .ToList();
        var maxInCategory = perCategoryCounts.Count > 0 ? perCategoryCounts.Max() : matches.Count;

        // Arms are tried in order, so 3 or 4 matches give quarter-finals and 5 to 8 give the round
        // of 16. Above that, the label holds the knockout round index, e.g. round 8 after
        // KnockoutAfterRound = 5 gives "tour 3".
        return maxInCategory switch
        {
            1 => "Finale",
            2 => "Demi-finales",
            <= 4 => "Quarts de finale",
            <= 8 => "8emes de finale",
            _ => $"Phase finale (tour {round.RoundNumber - tournament.KnockoutAfterRound!.Value})"
        };
    }
}
