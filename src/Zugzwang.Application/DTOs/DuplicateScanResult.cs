using Zugzwang.Domain.Entities;

namespace Zugzwang.Application.DTOs;

/// <summary>Résultat d'un scan des fiches joueurs en double.</summary>
public sealed record DuplicateScanResult(IReadOnlyList<DuplicateGroup> Groups, IReadOnlyList<DeadFiche> DeadFiches);

/// <summary>Fiches d'un même joueur ; fusionnable quand un seul candidat est possible.</summary>
public sealed record DuplicateGroup(IReadOnlyList<Player> Fiches, bool IsMergeable);

/// <summary>Fiche sans aucune inscription, qui peut être supprimée.</summary>
public sealed record DeadFiche(Player Player);
