namespace Zugzwang.Domain.Enums;

/// <summary>Cadence du tournoi : détermine le classement Elo utilisé.</summary>
public enum TournamentType
{
    Standard = 0,
    Rapid = 1,
    Blitz = 2,
}
