/*
 * Reads a TRF16 stream into a TrfDocument, then either summarises it or turns it into a new
 * tournament. PreviewAsync only counts how many players PlayerLookup matches to existing records.
 * ImportAsync does the same matching and creates the players it does not find. It also builds one
 * registration per start rank, and AddRounds rebuilds the rounds and games from each column of
 * player cells. New players are then saved, followed by the tournament. Players created during an
 * import are also added to the lookup that later rows are matched against.
 */
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Import d'un tournoi FIDE TRF16 : un nouveau tournoi avec ses joueurs (ceux déjà en base sont réutilisés,
/// par identifiant FIDE ou nom normalisé), ses rondes, appariements et résultats.
/// </summary>
public class TrfImportService(ITournamentRepository tournaments, IPlayerRepository players) : ITrfImportService
{
    public async Task<TrfImportPreview> PreviewAsync(Stream trfStream, CancellationToken ct = default)
    {
        var doc = Read(trfStream);
        var lookup = new PlayerLookup(await players.GetAllAsync(ct));
        var matched = doc.Players.Count(p => lookup.Find(p.FideId, p.LastName, p.FirstName) != null);
        // A missing 012 name falls back to the same fixed label that ImportAsync uses, so the
        // preview shows the name the import will give.
        return new TrfImportPreview(doc["012"] ?? "Tournoi importé", doc["022"], doc["102"], StartDate(doc),
            TrfDocument.ParseDate(doc["052"]), doc.TotalRounds, doc.Players.Count, matched, doc.Players.Count - matched,
            doc.CompletedRounds, DetectType(doc));
    }

    public async Task<Guid> ImportAsync(Stream trfStream, string createdByUserId, CancellationToken ct = default,
        TrfExternalMetadata? external = null, TournamentType? overrideType = null)
    {
        var doc = Read(trfStream);
        // An explicit type takes precedence over detection. The chosen type is also handed to
        // ApplyTournamentRating for every new player.
        var type = overrideType ?? DetectType(doc);
        var lookup = new PlayerLookup(await players.GetAllAsync(ct));
        var tournament = new Tournament
        {
            Name = doc["012"] ?? "Tournoi importé",
            City = doc["022"],
            ChiefArbiter = doc["102"],
            StartDate = StartDate(doc),
            TotalRounds = doc.TotalRounds,
            TournamentType = type,
            IsRoundRobin = doc["092"]?.Contains("Round", StringComparison.OrdinalIgnoreCase) == true,
            CreatedByUserId = createdByUserId,
            IsExternal = external != null,
            ExternalSource = external?.Source,
            ExternalUrl = external?.Url,
            ExternalId = external?.ExternalId,
            LastExternalSyncAt = external != null ? DateTime.UtcNow : null,
        };

        var newPlayers = new List<Player>();
        var regs = new Dictionary<int, TournamentRegistration>();
        foreach (var p in doc.Players)
        {
            var player = lookup.Find(p.FideId, p.LastName, p.FirstName);
            if (player is null)
            {
                player = NewPlayer(p);
                ImportRatingMapper.ApplyTournamentRating(player, p.Rating, type, isFideSource: true);
                newPlayers.Add(player);
                lookup.Add(player);
            }
            // Registrations are keyed by start rank, and AddRounds resolves every player and
            // opponent through these keys. A repeated start rank replaces the earlier entry.
            // RequestedByes holds the 1-based numbers of the columns whose result is H; e.g. H in
            // the first and fourth cells gives [1, 4].
            regs[p.StartRank] = new TournamentRegistration
            {
                TournamentId = tournament.Id,
                PlayerId = player.Id,
                PairingNumber = p.StartRank,
                EloAtRegistration = p.Rating,
                TitleAtRegistration = TournamentTranslator.ParseTitle(p.Title),
                RequestedByes = p.Rounds.Select((c, r) => (c, r)).Where(x => x.c.Result == 'H').Select(x => x.r + 1).ToList(),
            };
        }
        tournament.Registrations.AddRange(regs.Values);
        AddRounds(tournament, doc, regs);

        // New players are handed to their repository before the tournament, whose registrations
        // refer to them by PlayerId.
        if (newPlayers.Count > 0) await players.AddRangeAsync(newPlayers, ct);
        await tournaments.AddAsync(tournament, ct);
        return tournament.Id;
    }

    internal static TrfDocument Read(Stream stream)
    {
        // leaveOpen keeps the caller's stream usable after the reader is disposed.
        using var reader = new StreamReader(stream, leaveOpen: true);
        return TrfDocument.Parse(reader);
    }

    /// <summary>
    /// An empty FIDE id or "0" is stored as null, so such a player carries no FIDE identifier. An
    /// empty federation also becomes null.
    /// </summary>
    internal static Player NewPlayer(TrfPlayer p) => new()
    {
        LastName = p.LastName,
        FirstName = p.FirstName,
        FideId = p.FideId.Length > 0 && p.FideId != "0" ? p.FideId : null,
        Federation = p.Federation.Length > 0 ? p.Federation : null,
        FideTitle = TournamentTranslator.ParseTitle(p.Title),
        Gender = TournamentTranslator.ParseGender(p.Sex),
        BirthDate = p.BirthDate,
    };

    private static DateOnly StartDate(TrfDocument doc) =>
        TrfDocument.ParseDate(doc["042"]) ?? DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Cadence (ligne 122), sinon mots « rapid »/« blitz » du type (092), sinon classique.</summary>
    private static TournamentType DetectType(TrfDocument doc) =>
        TournamentTranslator.ParseTimeControl(doc["122"])?.Type
        ?? (doc["092"]?.ToLowerInvariant() switch
        {
            { } t when t.Contains("blitz") => TournamentType.Blitz,
            { } t when t.Contains("rapid") => TournamentType.Rapid,
            _ => TournamentType.Standard,
        });

    /// <summary>Une ronde par colonne du TRF : parties lues du côté des Blancs, exempt (U/F) sur la ronde.</summary>
    internal static void AddRounds(Tournament tournament, TrfDocument doc, IReadOnlyDictionary<int, TournamentRegistration> regs)
    {
        var completed = doc.CompletedRounds;
        for (var r = 0; r < doc.TotalRounds; r++)
        {
            // Pairs each player with their cell for column r, and drops players whose row has no
            // cell there.
            var cells = doc.Players.Select(p => (p, c: p.Cell(r))).Where(x => x.c != null).ToList();
            // A column becomes a round only if at least one cell has a real opponent or a U/F bye.
            // For example, a column holding only H or Z cells is skipped.
            if (!cells.Any(x => x.c!.Value.Opponent > 0 || x.c.Value.Result is 'U' or 'F')) continue;
            // Columns before the CompletedRounds count are marked Completed and later ones Paired.
            // Only the first player with opponent 0 and U or F becomes the round's bye.
            var round = new Round
            {
                TournamentId = tournament.Id,
                RoundNumber = r + 1,
                Status = r < completed ? RoundStatus.Completed : RoundStatus.Paired,
                ByeRegistrationId = cells.Where(x => x.c!.Value is { Opponent: 0, Result: 'U' or 'F' })
                    .Select(x => (Guid?)regs[x.p.StartRank].Id).FirstOrDefault(),
            };
            // Each game is built once, from the White player's cell, and boards are numbered 1, 2,
            // … in file order. The Black player's own cell for this round supplies the second code
            // for ToGameResult.
            foreach (var (p, c) in cells.Where(x => x.c!.Value is { Opponent: > 0, Colour: 'w' }))
            {
                // First throws when no player has the opponent's start rank.
                var black = doc.Players.First(q => q.StartRank == c!.Value.Opponent);
                round.Games.Add(new Game
                {
                    RoundId = round.Id,
                    Board = round.Games.Count + 1,
                    WhiteRegistrationId = regs[p.StartRank].Id,
                    BlackRegistrationId = regs[black.StartRank].Id,
                    Result = ToGameResult(c!.Value.Result, black.Cell(r)?.Result ?? ' '),
                });
            }
            tournament.Rounds.Add(round);
        }
    }

    /// <summary>
    /// White's code decides most cases, and Black's code only matters to split 0/L into double
    /// defeat and - into double forfeit. E.g. ('0','1') gives BlackWin, ('0','0') DoubleDefeat,
    /// ('-','+') BlackWinsByForfeit and ('-','-') DoubleForfeit. Any other White code, such as H or
    /// a blank, gives NotPlayed.
    /// </summary>
    internal static GameResult ToGameResult(char white, char black) => (white, black) switch
    {
        ('1' or 'W', _) => GameResult.WhiteWin,
        ('0' or 'L', '0' or 'L') => GameResult.DoubleDefeat,
        ('0' or 'L', _) => GameResult.BlackWin,
        ('=' or 'D', _) => GameResult.Draw,
        ('+', _) => GameResult.WhiteWinsByForfeit,
        ('-', '-') => GameResult.DoubleForfeit,
        ('-', _) => GameResult.BlackWinsByForfeit,
        _ => GameResult.NotPlayed,
    };
}
