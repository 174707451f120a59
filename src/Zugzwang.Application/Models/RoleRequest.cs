namespace Zugzwang.Application.Models;

/// <summary>
/// Demande de changement de rôle (table RoleRequests) ; aucun appelant n'en lit encore les champs.
/// </summary>
public sealed record RoleRequest;
