/*
 * Models one pairing on a numbered board within a round, linking the white and black registrations
 * to a GameResult. Each side's points, the forfeit and finished flags, and the display strings are
 * computed from Result on every read, so setting Result alone updates them all.
 */
using System.Globalization;
using Zugzwang.Domain.Enums;

namespace Zugzwang.Domain.Entities;

public class Game
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid RoundId { get; set; }
    public int Board { get; set; }
    public Guid WhiteRegistrationId { get; set; }
    public Guid BlackRegistrationId { get; set; }
    public GameResult Result { get; set; }

    /// <summary>
    /// These start as null! so the compiler treats them as non-null, yet they hold null until
    /// assigned.
    /// </summary>
    public Round Round { get; set; } = null!;
    public TournamentRegistration WhiteRegistration { get; set; } = null!;
    public TournamentRegistration BlackRegistration { get; set; } = null!;

    // -- Computed scoring properties --

    public decimal WhiteScore => Result switch
    {
        GameResult.WhiteWin => 1m,
        GameResult.WhiteWinsByForfeit => 1m,
        GameResult.Draw => 0.5m,
        GameResult.BlackWin => 0m,
        GameResult.BlackWinsByForfeit => 0m,
        GameResult.DoubleForfeit => 0m,
        GameResult.DoubleDefeat => 0m,
        GameResult.NotPlayed => 0m,
        _ => 0m,
    };

    /// <summary>
    /// Mirrors WhiteScore: a win or a forfeit win gives 1, a draw gives 0.5 each, and every other
    /// result, including ByeResult through the default arm, gives 0. GetScoreDisplay formats these
    /// with "0.#" in the invariant culture, so a draw shows "0.5 - 0.5".
    /// </summary>
    public decimal BlackScore => Result switch
    {
        GameResult.BlackWin => 1m,
        GameResult.BlackWinsByForfeit => 1m,
        GameResult.Draw => 0.5m,
        GameResult.WhiteWin => 0m,
        GameResult.WhiteWinsByForfeit => 0m,
        GameResult.DoubleForfeit => 0m,
        GameResult.DoubleDefeat => 0m,
        GameResult.NotPlayed => 0m,
        _ => 0m,
    };

    /// <summary>
    /// DoubleDefeat is not counted as a forfeit, although it scores 0 for both sides like
    /// DoubleForfeit.
    /// </summary>
    public bool IsForfeited => Result is GameResult.WhiteWinsByForfeit or GameResult.BlackWinsByForfeit or GameResult.DoubleForfeit;

    /// <summary>
    /// Any result other than NotPlayed counts as finished, including ByeResult and DoubleDefeat.
    /// </summary>
    public bool IsFinished() => Result != GameResult.NotPlayed;

    /// <summary>Résultat en notation usuelle : « 1 - 0 », « ½ - ½ », « 1 - 0 (F) » pour un forfait.</summary>
    public string GetResultDisplay() => Result switch
    {
        GameResult.WhiteWin => "1 - 0",
        GameResult.BlackWin => "0 - 1",
        GameResult.Draw => "½ - ½",
        GameResult.WhiteWinsByForfeit => "1 - 0 (F)",
        GameResult.BlackWinsByForfeit => "0 - 1 (F)",
        GameResult.DoubleForfeit => "0 - 0 (F)",
        GameResult.DoubleDefeat => "0 - 0",
        GameResult.ByeResult => "Exempt",
        _ => "—",
    };

    /// <summary>Points marqués par chaque joueur : « 1 - 0 », « 0.5 - 0.5 ».</summary>
    public string GetScoreDisplay() =>
        $"{WhiteScore.ToString("0.#", CultureInfo.InvariantCulture)} - {BlackScore.ToString("0.#", CultureInfo.InvariantCulture)}";
}
