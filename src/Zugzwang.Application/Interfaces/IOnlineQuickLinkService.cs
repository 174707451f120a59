namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Service des liens rapides en ligne injecté par l'écran des rondes (RoundManager) ; aucun membre n'y est encore appelé.
/// </summary>
public interface IOnlineQuickLinkService;
