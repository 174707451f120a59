using Zugzwang.Application.Interfaces;

namespace Zugzwang.Infrastructure.Services;

/// <summary>Service des tournois injecté par l'écran des rondes ; aucun membre n'y est encore appelé.</summary>
public class TournamentService : ITournamentService;
