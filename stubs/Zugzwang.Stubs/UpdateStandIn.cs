// Stand-in du serveur de mises à jour : ce n'est pas le vrai service. GET api/version répond la version
// qu'on lui donne en configuration, dans la forme que lit src/Zugzwang.Infrastructure/Services/UpdateChecker.cs.
// Réglages : Update:Version, Update:DownloadUrl, Update:PublishedAt (lus à chaque requête).
namespace Zugzwang.Stubs;

public static class UpdateStandIn
{
    public static void Map(WebApplication app)
    {
        app.MapGet("/api/version", (IConfiguration config) => Results.Json(new
        {
            latestVersion = config["Update:Version"],
            downloadUrl = config["Update:DownloadUrl"],
            publishedAt = config["Update:PublishedAt"]
        }));
    }
}
