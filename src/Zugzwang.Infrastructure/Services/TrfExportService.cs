/*
 * Writes one tournament as a FIDE TRF16 text file. ExportAsync loads the tournament, fills the
 * header lines, then builds one row per registration in pairing-number order, with one cell per
 * round from Cell, which gives opponent, colour and result code as that player sees it. Points are
 * summed from the cells and ranks are set afterwards. The text goes to the given path as UTF-8
 * without a byte order mark, and the folder is created first.
 */
using System.Text;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Export d'un tournoi au format FIDE TRF16 : en-têtes, puis une ligne 001 par joueur (numéro d'appariement)
/// avec, ronde par ronde, adversaire, couleur et résultat.
/// </summary>
public class TrfExportService : ITrfExportService
{
    private readonly ITournamentRepository _tournaments;

    public TrfExportService(ITournamentRepository tournaments) => _tournaments = tournaments;

    public async Task<string> ExportAsync(Guid tournamentId, string city, string chiefArbiter, string outputPath,
        CancellationToken ct = default)
    {
        var t = await _tournaments.GetByIdWithAllDataAsync(tournamentId, ct)
            ?? throw new InvalidOperationException("Tournoi introuvable.");
        var doc = new TrfDocument();
        doc.Headers["012"] = t.Name;
        doc.Headers["022"] = city;
        doc.Headers["042"] = t.StartDate.ToString("yyyy/MM/dd");
        doc.Headers["062"] = t.Registrations.Count.ToString();
        doc.Headers["072"] = t.Registrations.Count(r => r.EloAtRegistration > 0).ToString();
        doc.Headers["092"] = t.IsRoundRobin ? "Individual: Round-Robin" : "Individual: Swiss-System";
        doc.Headers["102"] = chiefArbiter;
        doc.Headers["XXR"] = t.TotalRounds.ToString();

        // A round with neither games nor a bye is left out, so a round not yet paired adds no
        // column to any row.
        var rounds = t.Rounds.Where(r => r.Games.Count > 0 || r.ByeRegistrationId != null).OrderBy(r => r.RoundNumber).ToList();
        foreach (var reg in t.Registrations.OrderBy(r => r.PairingNumber))
        {
            var p = reg.Player;
            var row = TournamentTranslator.Row(reg.PairingNumber, p.Gender, reg.TitleAtRegistration, p.LastName, p.FirstName,
                reg.EloAtRegistration, p.Federation, p.FideId, p.BirthDate);
            foreach (var round in rounds)
                row.Rounds.Add(Cell(t, round, reg));
            row.Points = row.Rounds.Sum(c => TrfDocument.Points(c.Result));
            doc.Players.Add(row);
        }
        // Ranks go by points descending, with ties broken by the lower start rank; e.g. two
        // players on 3 points with start ranks 5 and 2 are ranked 2 first, then 5.
        var rank = 1;
        foreach (var row in doc.Players.OrderByDescending(p => p.Points).ThenBy(p => p.StartRank))
            row.Rank = rank++;

        Directory.CreateDirectory(Path.GetDirectoryName(outputPath)!);
        await File.WriteAllTextAsync(outputPath, doc.ToString(), new UTF8Encoding(false), ct);
        return outputPath;
    }

    private static TrfCell Cell(Tournament t, Round round, TournamentRegistration reg)
    {
        if (round.ByeRegistrationId == reg.Id) return new TrfCell(0, '-', 'U');
        var game = round.Games.FirstOrDefault(g => g.WhiteRegistrationId == reg.Id || g.BlackRegistrationId == reg.Id);
        // A player who has neither the round's bye nor a game gets opponent 0, with H when the
        // round is in their requested byes and Z otherwise.
        if (game is null)
            return new TrfCell(0, '-', reg.RequestedByes.Contains(round.RoundNumber) ? 'H' : 'Z');
        var white = game.WhiteRegistrationId == reg.Id;
        var opponent = t.Registrations.First(r => r.Id == (white ? game.BlackRegistrationId : game.WhiteRegistrationId));
        var code = game.Result switch
        {
            GameResult.WhiteWin => '1',
            GameResult.BlackWin => '0',
            GameResult.Draw => '=',
            GameResult.WhiteWinsByForfeit => '+',
            GameResult.BlackWinsByForfeit or GameResult.DoubleForfeit => '-',
            GameResult.DoubleDefeat => '0',
            _ => ' ',
        };
        // The codes above are from White's side, so Black's cell goes through
        // TournamentTranslator.Mirror. Double forfeit and double defeat are the exceptions,
        // because their code already holds for both players.
        var mine = white || game.Result is GameResult.DoubleForfeit or GameResult.DoubleDefeat ? code : TournamentTranslator.Mirror(code);
        return new TrfCell(opponent.PairingNumber, white ? 'w' : 'b', mine);
    }
}
