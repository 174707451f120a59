namespace Zugzwang.Application.Models;

/// <summary>Résultat du dépôt d'une inscription en ligne ; aucun appelant n'en lit encore les champs.</summary>
public sealed record OnlineRegistrationSubmitResult;

/// <summary>Résultat de la confirmation d'une inscription en ligne ; aucun appelant n'en lit encore les champs.</summary>
public sealed record OnlineRegistrationConfirmResult;
