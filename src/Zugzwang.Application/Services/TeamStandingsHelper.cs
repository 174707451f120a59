/*
 * Builds the ranked standings table for a team tournament from its completed rounds. Compute maps
 * each registration to its team and groups each round's games by the pair of teams that played
 * them. It scores each pair as one match through TeamMatchResultCalculator and adds the totals to
 * a per-team Aggregate. Buchholz and Sonneborn-Berger use opponents' final team scores, so they
 * run only after every round is counted. Teams are then sorted by team score, the configured
 * tiebreaks, average Elo and name, and numbered overall and within their category.
 */
using Zugzwang.Application.DTOs;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using Zugzwang.Domain.PairingEngine.Team;

namespace Zugzwang.Application.Services;

public static class TeamStandingsHelper
{
    public static List<TeamStanding> Compute(Tournament tournament)
    {
        // Non-team tournaments and tournaments with no teams yield an empty list.
        if (!tournament.IsTeamTournament || tournament.Teams.Count == 0)
        {
            return new List<TeamStanding>();
        }

        // registration id → team id
        var regIdToTeamId = new Dictionary<Guid, Guid>();
        foreach (var team in tournament.Teams)
        {
            foreach (var member in team.Members)
            {
                // If a registration appears on two teams, the indexer overwrites the entry, so the
                // last team visited wins.
                regIdToTeamId[member.Id] = team.Id;
            }
        }

        // Only active teams get an aggregate, and pairs involving any other team are skipped
        // below, so those matches count for neither side.
        var aggregates = tournament.Teams
            .Where(t => t.Status == TeamStatus.Active)
            .ToDictionary(t => t.Id, t => new Aggregate(t));

        var completedRounds = tournament.Rounds
            .Where(r => r.Status == RoundStatus.Completed)
            .OrderBy(r => r.RoundNumber)
            .ToList();

        foreach (var round in completedRounds)
        {
            var byPair = new Dictionary<(Guid a, Guid b), List<Game>>();
            foreach (var game in round.Games)
            {
                // Games where either player belongs to no team are ignored.
                if (!regIdToTeamId.TryGetValue(game.WhiteRegistrationId, out var whiteTeamId)) continue;
                if (!regIdToTeamId.TryGetValue(game.BlackRegistrationId, out var blackTeamId)) continue;

                // Ordering the two ids makes the key independent of colour, so a match where each
                // team has white on alternate boards still collects into one list.
                var key = whiteTeamId.CompareTo(blackTeamId) < 0
                    ? (whiteTeamId, blackTeamId)
                    : (blackTeamId, whiteTeamId);
                if (!byPair.TryGetValue(key, out var list))
                {
                    list = new List<Game>();
                    byPair[key] = list;
                }
                list.Add(game);
            }

            foreach (var (key, games) in byPair)
            {
                var (aId, bId) = key;
                if (!aggregates.TryGetValue(aId, out var aAgg) || !aggregates.TryGetValue(bId, out var bAgg))
                {
                    continue;
                }

                var aMemberIds = aAgg.Team.Members.Select(m => m.Id).ToHashSet();
                var bMemberIds = bAgg.Team.Members.Select(m => m.Id).ToHashSet();

                // The outcome is from team a's side, the smaller id in the key, as the win and
                // loss counting below shows.
                var (aPoints, bPoints, outcome) = TeamMatchResultCalculator.Compute(games, aMemberIds, bMemberIds);
                var (aScore, bScore) = TeamMatchResultCalculator.ToTeamScore(
                    outcome,
                    tournament.TeamWinPoints,
                    tournament.TeamDrawPoints,
                    tournament.TeamLossPoints);

                aAgg.TeamScore += aScore;
                bAgg.TeamScore += bScore;
                aAgg.IndividualPoints += aPoints;
                bAgg.IndividualPoints += bPoints;
                aAgg.MatchesPlayed++;
                bAgg.MatchesPlayed++;

                // The coefficient is the team's own match result: 1 for a win, 0.5 for a draw, 0
                // for a loss; the next line mirrors it for team b.
                aAgg.OpponentMatches.Add(new OpponentMatch(bId, outcome == TeamMatchResult.Win ? 1m : outcome == TeamMatchResult.Draw ? 0.5m : 0m));
                bAgg.OpponentMatches.Add(new OpponentMatch(aId, outcome == TeamMatchResult.Loss ? 1m : outcome == TeamMatchResult.Draw ? 0.5m : 0m));

                if (outcome == TeamMatchResult.Win) { aAgg.Wins++; bAgg.Losses++; }
                else if (outcome == TeamMatchResult.Loss) { bAgg.Wins++; aAgg.Losses++; }
                else { aAgg.Draws++; bAgg.Draws++; }
            }
        }

        // Buchholz / Sonneborn-Berger
        foreach (var agg in aggregates.Values)
        {
            // Opponents' final scores are used, so their later results count too, and an opponent
            // met twice is added twice.
            foreach (var match in agg.OpponentMatches)
            {
                if (!aggregates.TryGetValue(match.OpponentTeamId, out var opp))
                {
                    continue;
                }

                agg.TeamBuchholz += opp.TeamScore;
                // For example, beating an opponent that finished with 6 adds 6, and drawing with
                // it adds 3.
                agg.TeamSonnebornBerger += opp.TeamScore * match.PointsCoefficient;
            }
        }

        // With no configured rules, ties fall to individual points and then Buchholz.
        var tiebreaks = tournament.TeamTiebreakRules.Count > 0
            ? tournament.TeamTiebreakRules
            : new() { TeamTiebreakType.TeamScore, TeamTiebreakType.Buchholz };

        var sorted = aggregates.Values.ToList();
        // Comparing b against a sorts descending; the name comparison at the end is ascending and
        // case-insensitive, so equal teams still get a fixed order.
        sorted.Sort((a, b) =>
        {
            var cmp = b.TeamScore.CompareTo(a.TeamScore);
            if (cmp != 0) return cmp;

            foreach (var tb in tiebreaks)
            {
                // Arguments are swapped so that larger tiebreak values rank first.
                cmp = CompareTiebreak(b, a, tb);
                if (cmp != 0) return cmp;
            }

            cmp = b.Team.AverageEloAtRegistration.CompareTo(a.Team.AverageEloAtRegistration);
            if (cmp != 0) return cmp;

            return string.Compare(a.Team.Name, b.Team.Name, StringComparison.OrdinalIgnoreCase);
        });

        var result = new List<TeamStanding>(sorted.Count);
        var categoryRanksCounter = new Dictionary<string, int>();
        for (int i = 0; i < sorted.Count; i++)
        {
            var agg = sorted[i];
            // Teams with no category share one counter under a placeholder key.
            var catKey = agg.Team.CategoryName ?? "__nocat__";
            if (!categoryRanksCounter.TryGetValue(catKey, out var catCount))
            {
                catCount = 0;
            }
            categoryRanksCounter[catKey] = catCount + 1;

            // The overall rank is the sorted position. The category rank counts teams of the same
            // category placed so far, and tied teams still get distinct ranks.
            result.Add(new TeamStanding(
                agg.Team.Id,
                i + 1,
                catCount + 1,
                agg.Team.Name,
                agg.Team.CategoryName,
                agg.Team.AverageEloAtRegistration,
                agg.MatchesPlayed,
                agg.TeamScore,
                agg.IndividualPoints,
                agg.TeamBuchholz,
                agg.TeamSonnebornBerger,
                agg.Wins,
                agg.Draws,
                agg.Losses));
        }

        return result;
    }

    /// <summary>
    /// Returns a positive value when a is ahead. The TeamScore rule compares individual points,
    /// since team score is already the primary key. Unknown rule types return 0, so the next rule
    /// decides.
    /// </summary>
    private static int CompareTiebreak(Aggregate a, Aggregate b, TeamTiebreakType tb)
    {
        switch (tb)
        {
            case TeamTiebreakType.TeamScore:
                return a.IndividualPoints.CompareTo(b.IndividualPoints);
            case TeamTiebreakType.Buchholz:
                return a.TeamBuchholz.CompareTo(b.TeamBuchholz);
            case TeamTiebreakType.SonnebornBerger:
                return a.TeamSonnebornBerger.CompareTo(b.TeamSonnebornBerger);
            case TeamTiebreakType.DirectEncounter:
                return CompareDirectEncounter(a, b);
            default:
                return 0;
        }
    }

    /// <summary>
    /// Only a's first match against b is looked at: positive if a won it, negative if a lost, 0 for
    /// a draw or if they never met.
    /// </summary>
    private static int CompareDirectEncounter(Aggregate a, Aggregate b)
    {
        var match = a.OpponentMatches.FirstOrDefault(m => m.OpponentTeamId == b.Team.Id);
        if (match is null) return 0;
        if (match.PointsCoefficient == 1m) return 1;
        if (match.PointsCoefficient == 0m) return -1;
        return 0;
    }

    /// <summary>
    /// Running totals for one team, filled during the round loop and read when tiebreaks are
    /// computed and when sorting.
    /// </summary>
    private sealed class Aggregate
    {
        public Aggregate(Team team)
        {
            Team = team;
        }

        public Team Team { get; }
        public int TeamScore { get; set; }
        public decimal IndividualPoints { get; set; }
        public int TeamBuchholz { get; set; }
        public decimal TeamSonnebornBerger { get; set; }
        public int MatchesPlayed { get; set; }
        public int Wins { get; set; }
        public int Draws { get; set; }
        public int Losses { get; set; }
        public List<OpponentMatch> OpponentMatches { get; } = new();
    }

    /// <summary>
    /// PointsCoefficient holds the team's match result against that opponent as 1, 0.5 or 0.
    /// </summary>
    private sealed record OpponentMatch(Guid OpponentTeamId, decimal PointsCoefficient);
}
