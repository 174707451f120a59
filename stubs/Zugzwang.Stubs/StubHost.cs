// Stand-in : hôte commun des serveurs extérieurs simulés (voir README, section Stand-ins).
namespace Zugzwang.Stubs;

public static class StubHost
{
    /// <summary>Construit l'application web qui sert tous les stand-ins (les tests la démarrent sur un port libre).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        // Réglages des stand-ins (standins.json, à côté du programme) ; la ligne de commande garde le dernier mot.
        builder.Configuration.AddJsonFile(Path.Combine(AppContext.BaseDirectory, "standins.json"), optional: true).AddCommandLine(args);
        if (string.IsNullOrEmpty(builder.Configuration["urls"]))
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        var app = builder.Build();
        // Chaque stand-in s'enregistre ici.
        TursoStandIn.Map(app);
        UpdateStandIn.Map(app);
        Ffe.FfeStandIn.Map(app);
        Fide.FideStandIn.Map(app);
        Tournaments.TournamentPagesStandIn.Map(app);
        return app;
    }
}
