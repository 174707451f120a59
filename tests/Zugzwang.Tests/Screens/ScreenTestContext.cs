/*
 * Builds the bUnit context shared by the screen tests: a temporary database, the application's
 * services registered on top of it, MudBlazor, loose JS interop and an authorized admin. Tests
 * render screens through it, use RenderProviders or ShowDialogAsync to host dialogs and snackbars,
 * and reach data both through the services and through Db directly. Teardown disposes the rendered
 * components and services before the database.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using MudBlazor.Services;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.Services;
using Zugzwang.Infrastructure.Auth;
using Zugzwang.Infrastructure.Persistence.Repositories;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Infrastructure.Services.Scraping;
using Zugzwang.Infrastructure.Sync;
using Zugzwang.Tests.Tournaments;
using Zugzwang.Turso;
using Zugzwang.Turso.Identity;

// DesktopAuthService & co. sont marqués « windows » : hors Windows, le stand-in ProtectedData les fait tourner.
#pragma warning disable CA1416

namespace Zugzwang.Tests.Screens;

/// <summary>
/// Contexte bUnit des écrans : les services réels câblés comme MainWindow.ConfigureServices, sur une base SQLite
/// temporaire, Turso non configuré (adresse injoignable), MudBlazor, JS en mode souple et un Admin connecté.
/// S'utilise par <c>await using var ctx = new ScreenTestContext();</c>.
/// </summary>
public class ScreenTestContext : BunitContext
{
    /// <summary>
    /// Its factory is the one registered as a singleton below, so the DbContexts a test opens
    /// directly and the services see the same data.
    /// </summary>
    internal TestDatabase Db { get; } = new();

    public ScreenTestContext()
    {
        // Loose mode returns default results for JS calls that no test set up, instead of failing
        // the render.
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.Options.ValidateScopes = false; // comme BuildServiceProvider() de MainWindow
        Services.AddLogging();
        Services.AddOptions();
        Services.AddMudServices();
        Services.AddSingleton(Db.Factory);

        // Repositories and most services are transient, so each resolution gets a new instance
        // over the shared factory.
        Services.AddTransient<ITournamentRepository, TournamentRepository>();
        Services.AddTransient<IPlayerRepository, PlayerRepository>();
        Services.AddTransient<ITeamRepository, TeamRepository>();
        Services.AddTransient<IRoundService, RoundService>();
        Services.AddSingleton<IExportService, ExportService>();
        Services.AddTransient<ITrfExportService, TrfExportService>();
        Services.AddTransient<ITournamentCsvExportService, TournamentCsvExportService>();
        Services.AddTransient<ITournamentCsvImportService, TournamentCsvImportService>();
        Services.AddTransient<ITrfImportService, TrfImportService>();
        // Both scrapers share one interface: a consumer resolving all implementations gets both,
        // while a single resolution gets the last one.
        Services.AddTransient<IExternalTournamentScraper, FfeTournamentScraper>();
        Services.AddTransient<IExternalTournamentScraper, ChessResultsTournamentScraper>();
        Services.AddTransient<IExternalTournamentImportService, ExternalTournamentImportService>();
        Services.AddTransient<IPrizeService, PrizeService>();
        Services.AddTransient<ITournamentService, TournamentService>();
        Services.AddTransient<IOnlineQuickLinkService, OnlineQuickLinkService>();

        Services.AddSingleton(new FfeApiOptions());
        Services.AddSingleton<FfeApiFallbackNotifier>();
        Services.AddSingleton(new FfeSiteOptions());
        Services.AddSingleton(new FideOptions());
        Services.AddTransient<FfeService>();
        Services.AddTransient<FfeApiService>();
        // The routers are built by hand from the API and site implementations, the options and the
        // fallback notifier.
        Services.AddTransient<IFfeService>(sp => new FfeServiceRouter(sp.GetRequiredService<FfeApiService>(),
            sp.GetRequiredService<FfeService>(), sp.GetRequiredService<FfeApiOptions>(), sp.GetRequiredService<FfeApiFallbackNotifier>()));
        Services.AddTransient<FideService>();
        Services.AddTransient<FideApiService>();
        Services.AddTransient<IFideService>(sp => new FideServiceRouter(sp.GetRequiredService<FideApiService>(),
            sp.GetRequiredService<FideService>(), sp.GetRequiredService<FfeApiOptions>(), sp.GetRequiredService<FfeApiFallbackNotifier>()));
        Services.AddTransient<IPlayerSearchService>(sp => new PlayerSearchService(sp.GetRequiredService<IFfeService>(), sp.GetRequiredService<IFideService>()));

        Services.AddTransient<IRegistrationFeeService, RegistrationFeeService>();
        Services.AddTransient<ITournamentAuthorizationService, TournamentAuthorizationService>();
        Services.AddTransient<IDemoDataSeeder, DemoDataSeeder>();
        Services.AddTransient<IPlayerEloRefreshService, PlayerEloRefreshService>();
        Services.AddTransient<IPlayerFfeSyncService, PlayerFfeSyncService>();
        Services.AddTransient<IPlayerDuplicateService, PlayerDuplicateService>();
        // The update checker gets its own new HttpClient.
        Services.AddSingleton<IUpdateChecker>(_ => new UpdateChecker(new HttpClient()));

        // The sync services are singletons, so one instance serves every screen a test renders.
        Services.AddSingleton<SyncSettingsStore>();
        Services.AddSingleton<ISyncService, TursoSyncService>();
        Services.AddSingleton<IResultSubmissionPull, ResultSubmissionPullService>();
        Services.AddSingleton<IPendingRegistrationPullService, PendingRegistrationPullService>();
        Services.AddSingleton<ExternalAutoRefreshTimer>();

        // The online client points at an unreachable loopback port, so any call to the online
        // database fails instead of reaching a server.
        var turso = new TursoHttpClient("http://127.0.0.1:1", "aucun");
        Services.AddSingleton(turso);
        // The user and role stores sit on that same client.
        Services.AddSingleton<IUserStore<ZugzwangUser>>(new TursoUserStore(turso));
        Services.AddSingleton<IRoleStore<ZugzwangRole>>(new TursoRoleStore(turso));
        // Identity core supplies the UserManager that AdminAuthService takes.
        Services.AddIdentityCore<ZugzwangUser>().AddRoles<ZugzwangRole>();
        Services.AddSingleton<LocalSessionStore>();
        Services.AddSingleton<DesktopAuthStateProvider>();
        Services.AddSingleton<IAuthService, AdminAuthService>();
        // bUnit's test authorization reports an authorized user named admin, with the Admin role,
        // to authorization components.
        AddAuthorization().SetAuthorized("admin").SetRoles("Admin");
    }

    /// <summary>Rend les fournisseurs MudBlazor (popovers, dialogues, messages) dont les écrans ont besoin.</summary>
    public IRenderedComponent<IComponent> RenderProviders() => Render(b =>
    {
        // Sequence numbers 0 to 2 keep the three providers distinct in the render tree.
        b.OpenComponent<MudPopoverProvider>(0);
        b.CloseComponent();
        b.OpenComponent<MudDialogProvider>(1);
        b.CloseComponent();
        b.OpenComponent<MudSnackbarProvider>(2);
        b.CloseComponent();
    });

    /// <summary>Ouvre la boîte de dialogue <typeparamref name="T"/> dans des fournisseurs rendus.</summary>
    public async Task<(IRenderedComponent<IComponent> Host, IDialogReference Dialog)> ShowDialogAsync<T>(DialogParameters<T>? parameters = null)
        where T : ComponentBase
    {
        // Each call renders a new provider host, and the dialog appears in that host's markup.
        var host = RenderProviders();
        // Stays null until the awaited ShowAsync inside the dispatched lambda completes.
        IDialogReference dialog = null!;
        // ShowAsync has to run on the renderer's dispatcher, hence InvokeAsync.
        await host.InvokeAsync(async () =>
            dialog = await Services.GetRequiredService<IDialogService>().ShowAsync<T>("", parameters ?? new DialogParameters<T>()));
        return (host, dialog);
    }

    /// <summary>À libérer par <c>await using</c> (le PopoverService de MudBlazor ne se libère qu'en asynchrone).</summary>
    protected override async ValueTask DisposeAsyncCore()
    {
        // The components and services are disposed before Db, so nothing uses the database after
        // it is gone.
        await base.DisposeAsyncCore();
        Db.Dispose();
    }

    /// <summary>Le vrai service d'authentification, la session locale remplacée par un Admin connecté.</summary>
    private sealed class AdminAuthService(UserManager<ZugzwangUser> users, DesktopAuthStateProvider state, LocalSessionStore store)
        : DesktopAuthService(users, state, store), IAuthService
    {
        /// <summary>
        /// new hides the base method; because the class lists IAuthService again, interface calls
        /// reach this version, while calls through the DesktopAuthService type still reach the base
        /// method.
        /// </summary>
        public new Task<AuthUserInfo?> GetCurrentUserAsync(CancellationToken ct = default) =>
            Task.FromResult<AuthUserInfo?>(new AuthUserInfo("admin-test", "admin", "Admin Test", "Admin"));
    }
}
