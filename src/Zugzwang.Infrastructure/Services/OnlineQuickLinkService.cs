using Zugzwang.Application.Interfaces;

namespace Zugzwang.Infrastructure.Services;

/// <summary>Liens rapides en ligne injectés par l'écran des rondes ; aucun membre n'y est encore appelé.</summary>
public class OnlineQuickLinkService : IOnlineQuickLinkService;
