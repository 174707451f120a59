namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Interroge une source de release pour savoir si une version plus récente
/// que la courante est disponible, et fournit l'URL de téléchargement.
/// </summary>
public interface IUpdateChecker
{
    Task<UpdateCheckResult?> CheckAsync(CancellationToken ct = default);
}
