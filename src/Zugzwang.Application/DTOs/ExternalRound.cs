/*
 * Immutable records of an imported round, whose games and byes refer to players by their start
 * rank rather than holding player objects.
 */
namespace Zugzwang.Application.DTOs;

public record ExternalRound(
    int RoundNumber,
    bool IsCompleted,
    IReadOnlyList<ExternalGame> Games,
    IReadOnlyList<int> ByeStartRanks);

public record ExternalGame(
    int Board,
    int WhiteStartRank,
    int BlackStartRank,
    char Result);
