/*
 * Builds the service container for a WPF window that hosts a Blazor web view, prepares the local
 * SQLite database and then gives the container to the view. The constructor calls StartApp, which
 * registers everything through ConfigureServices and builds the provider. It then creates and
 * patches the schema, sets the static pairing engine mode from saved sync settings, and may start
 * background Turso identity setup without waiting for it. Next it starts the external auto-refresh
 * timer and finally assigns the provider to BlazorWebView. LoadFfeApiOptions reads the FfeApi
 * section of appsettings.json into the FfeApiOptions singleton, whose Enabled flag saved sync
 * settings can override.
 */
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.WebView.Wpf;
using Microsoft.AspNetCore.Identity;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using MudBlazor.Services;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.Services;
using Zugzwang.Domain.Enums;
using Zugzwang.Domain.PairingEngine;
using Zugzwang.Infrastructure.Auth;
using Zugzwang.Infrastructure.Persistence;
using Zugzwang.Infrastructure.Persistence.Repositories;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Infrastructure.Services.Scraping;
using Zugzwang.Infrastructure.Sync;
using Zugzwang.Turso;
using Zugzwang.Turso.Identity;

namespace Zugzwang.Desktop;

public partial class MainWindow : System.Windows.Window
{
    public MainWindow()
    {
        // InitializeComponent must run first because StartApp ends by setting
        // BlazorWebView.Services on a control created by the XAML.
        InitializeComponent();
        try
        {
            StartApp();
        }
        catch (Exception ex)
        {
            // The interpolated exception includes its type, message and stack trace; the app then
            // shuts down because the web view never received a provider.
            System.Windows.MessageBox.Show(
                $"Erreur au demarrage :\n\n{ex}",
                "Zugzwang — Erreur fatale",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Error);
            System.Windows.Application.Current.Shutdown();
        }
    }

    private void StartApp()
    {
        var services = new ServiceCollection();
        ConfigureServices(services);

        var serviceProvider = services.BuildServiceProvider();

        // The context comes from the singleton factory and is disposed at the end of this block,
        // after schema setup and the startup steps inside it.
        using (var context = serviceProvider.GetRequiredService<IDbContextFactory<ZugzwangDbContext>>().CreateDbContext())
        {
            // EnsureCreated builds the schema only when the database does not exist and leaves an
            // existing file's tables untouched, so the call after it handles existing databases.
            context.Database.EnsureCreated();
            SchemaUpdater.ApplyMissingColumns(context);

            // Initialiser le moteur de couplage selon le paramètre sauvegardé
            var useFideEngine = serviceProvider.GetRequiredService<SyncSettingsStore>().Load().UseFideBetaEngine;
            // Only a value equal to false selects Stable; any other value selects FideBeta. The
            // static mode is set before the provider reaches the web view, so pairing code sees it
            // from the first use.
            PairingEngineOptions.Mode = useFideEngine == false
                ? PairingEngineMode.Stable
                : PairingEngineMode.FideBeta;

            // Initialiser les tables Identity dans Turso et les rôles si la synchro est configurée.
            if (serviceProvider.GetRequiredService<ISyncService>().IsConfigured)
            {
                // Initialiser le schéma + rôles (non-bloquant — offline tolérant)
                _ = System.Threading.Tasks.Task.Run(async () =>
                {
                    // This runs on a thread-pool task that nobody awaits, so an offline or failing
                    // Turso call only writes a debug line and never blocks or stops startup.
                    try
                    {
                        var tursoClient = serviceProvider.GetRequiredService<TursoHttpClient>();

                        // The remote schema is created before seeding because the seeder writes
                        // users and roles through stores on the same Turso client.
                        await TursoSchemaInitializer.InitializeAsync(tursoClient);

                        // Rôles et compte admin (mot de passe : Admin:Password d'appsettings.json)
                        using var scope = serviceProvider.CreateScope();
                        // UserManager and RoleManager come from AddIdentityCore as scoped
                        // services, hence the scope, which is disposed when the lambda ends; a
                        // missing Admin:Password passes an empty string.
                        await IdentitySeeder.SeedAsync(
                            scope.ServiceProvider.GetRequiredService<UserManager<ZugzwangUser>>(),
                            scope.ServiceProvider.GetRequiredService<RoleManager<ZugzwangRole>>(),
                            AppSettingsFile.Get("Admin:Password") ?? "");

                        // Charger les paramètres de l'API FFE depuis Turso (source de vérité)
                        var settingsService = new TursoAppSettingsService(tursoClient);
                        // A missing or blank remote key leaves the ApiKey read from
                        // appsettings.json in place.
                        var ffeApiKey = await settingsService.GetAsync("FfeApi:ApiKey");
                        if (!string.IsNullOrWhiteSpace(ffeApiKey))
                        {
                            // FfeApiOptions is a singleton, so this assignment changes the options
                            // object held by every FFE and FIDE router; requests made before this
                            // task finishes use the earlier key.
                            var opts = serviceProvider.GetRequiredService<FfeApiOptions>();
                            opts.ApiKey = ffeApiKey.Trim();
                        }
                    }
                    catch (Exception ex)
                    {
                        System.Diagnostics.Debug.WriteLine($"[Turso] Init Identity échouée : {ex.Message}");
                    }
                });
            }

            // Démarrer le timer de rafraîchissement auto des joueurs externes
            serviceProvider.GetRequiredService<ExternalAutoRefreshTimer>().Start();
        }

        // Assigned last, so the view gets services only after every step above has succeeded.
        BlazorWebView.Services = serviceProvider;
    }

    private static void ConfigureServices(IServiceCollection services)
    {
        services.AddLogging();
        services.AddOptions();
        services.AddMudServices();
        services.AddWpfBlazorWebView();

        // For example, this resolves to the user's LocalApplicationData folder plus
        // Zugzwang\zugzwang.db.
        var dbPath = System.IO.Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Zugzwang",
            "zugzwang.db");

        // The folder is created here because opening the SQLite file fails when its directory does
        // not exist.
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(dbPath)!);

        // A singleton factory lets singleton services create short-lived contexts; each
        // CreateDbContext returns a new context that the caller must dispose.
        services.AddDbContextFactory<ZugzwangDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}"),
            ServiceLifetime.Singleton);

        services.AddTransient<ITournamentRepository, TournamentRepository>();
        services.AddTransient<IPlayerRepository, PlayerRepository>();
        services.AddTransient<ITeamRepository, TeamRepository>();
        services.AddTransient<IRoundService, RoundService>();
        services.AddSingleton<IExportService, ExportService>();
        services.AddTransient<ITrfExportService, TrfExportService>();
        services.AddTransient<ITournamentCsvExportService, TournamentCsvExportService>();
        services.AddTransient<ITournamentCsvImportService, TournamentCsvImportService>();
        services.AddTransient<ITrfImportService, TrfImportService>();
        // Two implementations share this interface: resolving IEnumerable yields both in this
        // order, while a single resolve returns the last one, ChessResultsTournamentScraper.
        services.AddTransient<IExternalTournamentScraper, FfeTournamentScraper>();
        services.AddTransient<IExternalTournamentScraper, ChessResultsTournamentScraper>();
        services.AddTransient<IExternalTournamentImportService, ExternalTournamentImportService>();
        services.AddTransient<IPrizeService, PrizeService>();
        services.AddTransient<ITournamentService, TournamentService>();
        services.AddTransient<IOnlineQuickLinkService, OnlineQuickLinkService>();

        // Infrastructure FFE — priorité à l'API officielle si l'environnement est disponible
        services.AddSingleton<FfeApiOptions>(sp =>
        {
            // File values come first and a saved choice wins: Enabled false in appsettings.json
            // with a saved UseFfeApi of true gives true, and a saved null keeps the file value.
            var opts = LoadFfeApiOptions();
            var store = sp.GetRequiredService<SyncSettingsStore>();
            var saved = store.Load();
            if (saved.UseFfeApi.HasValue)
                opts.Enabled = saved.UseFfeApi.Value;
            return opts;
        });

        // Singleton pour être 100% thread-safe et partagé dans l'application.
        services.AddSingleton<FfeApiFallbackNotifier>();

        // Services FFE de bas niveau (sans logique de routing)
        services.AddSingleton(new FfeSiteOptions { BaseUrl = AppSettingsFile.Get("FfeSite:BaseUrl") ?? "" });
        services.AddSingleton(new FideOptions
        {
            SiteUrl = AppSettingsFile.Get("Fide:SiteUrl") ?? "",
            ApiUrl = AppSettingsFile.Get("Fide:ApiUrl") ?? ""
        });
        services.AddTransient<FfeService>();        // scraping echecs.asso.fr
        services.AddTransient<FfeApiService>();     // API officielle fbi.api.ffechecs.fr

        // Routeur : route les recherches vers l'API officielle si configurée, sinon scraping
        services.AddTransient<IFfeService>(sp => new FfeServiceRouter(
            sp.GetRequiredService<FfeApiService>(),
            sp.GetRequiredService<FfeService>(),
            sp.GetRequiredService<FfeApiOptions>(),
            sp.GetRequiredService<FfeApiFallbackNotifier>()));

        // Recherche unifiée locale + FFE/FIDE
        services.AddTransient<IPlayerSearchService>(sp => new PlayerSearchService(
            sp.GetRequiredService<IFfeService>(),
            sp.GetRequiredService<IFideService>()));

        services.AddTransient<IRegistrationFeeService, RegistrationFeeService>();
        services.AddTransient<ITournamentAuthorizationService, Zugzwang.Application.Services.TournamentAuthorizationService>();
        services.AddTransient<IDemoDataSeeder, DemoDataSeeder>();
        services.AddTransient<IPlayerEloRefreshService, PlayerEloRefreshService>();
        services.AddTransient<IPlayerFfeSyncService, PlayerFfeSyncService>();
        services.AddTransient<IPlayerDuplicateService, PlayerDuplicateService>();
        // A missing Update:BaseUrl leaves BaseAddress null; a malformed one throws when this
        // singleton is first resolved. Requests time out after 10 seconds.
        services.AddSingleton<IUpdateChecker>(_ =>
            new UpdateChecker(new System.Net.Http.HttpClient
            {
                BaseAddress = AppSettingsFile.Get("Update:BaseUrl") is { } updateUrl ? new Uri(updateUrl) : null,
                Timeout = TimeSpan.FromSeconds(10)
            }));

        // FIDE : API directe en priorité, fallback scraping si désactivé
        services.AddTransient<FideService>();         // Scraping (fallback + candidates + memberprofile + validatecode)
        services.AddTransient<FideApiService>();   // API directe web-api.fide.com
        services.AddTransient<IFideService>(sp =>
        {
            var scraping = sp.GetRequiredService<FideService>();
            var tursoClient = sp.GetService<TursoHttpClient>();
            // A TursoHttpClient is registered in both branches below, so the IsConfigured check is
            // what decides whether FideEnrichmentService wraps the scraping service.
            var fideDb = (tursoClient is not null && sp.GetRequiredService<ISyncService>().IsConfigured)
                ? (IFideService)new FideEnrichmentService(scraping, tursoClient)
                : scraping;
            return new FideServiceRouter(
                sp.GetRequiredService<FideApiService>(),
                fideDb,
                sp.GetRequiredService<FfeApiOptions>(),
                sp.GetRequiredService<FfeApiFallbackNotifier>());
        });

        // Synchronisation Turso (singleton : état de connexion partagé)
        services.AddSingleton<SyncSettingsStore>();
        services.AddSingleton<ISyncService, TursoSyncService>();
        services.AddSingleton<IResultSubmissionPull, ResultSubmissionPullService>();
        services.AddSingleton<IPendingRegistrationPullService, PendingRegistrationPullService>();
        services.AddSingleton<ExternalAutoRefreshTimer>();

        // Auth Turso Identity — enregistré seulement si la synchronisation est configurée
        var syncSettingsForAuth = new SyncSettingsStore().Load();
        if (syncSettingsForAuth.IsConfigured)
        {
            var authTursoClient = new TursoHttpClient(
                syncSettingsForAuth.TursoUrl,
                syncSettingsForAuth.TursoAuthToken!);

            services.AddSingleton(authTursoClient);
            services.AddSingleton<IUserStore<ZugzwangUser>>(new TursoUserStore(authTursoClient));
            services.AddSingleton<IRoleStore<ZugzwangRole>>(new TursoRoleStore(authTursoClient));
        }
        else
        {
            // Turso non configuré → On utilise des stubs locaux (pas de spam sur le réseau)
            var dummyClient = new TursoHttpClient("https://placeholder.turso.io", "placeholder");
            // Registering a placeholder client keeps TursoHttpClient and the Identity stores
            // resolvable, so the Identity services and the IFideService factory can still be built
            // without sync.
            services.AddSingleton(dummyClient);
            services.AddSingleton<IUserStore<ZugzwangUser>>(new TursoUserStore(dummyClient));
            services.AddSingleton<IRoleStore<ZugzwangRole>>(new TursoRoleStore(dummyClient));
        }

        // Passwords need at least 6 characters with a digit, a lowercase and an uppercase letter:
        // Abcde1 passes, while abcdef1 fails for lack of an uppercase letter.
        services.AddIdentityCore<ZugzwangUser>(options =>
        {
            options.Password.RequiredLength       = 6;
            options.Password.RequireDigit         = true;
            options.Password.RequireLowercase     = true;
            options.Password.RequireUppercase     = true;
            options.Password.RequireNonAlphanumeric = false;
        })
        .AddRoles<ZugzwangRole>();

        services.AddSingleton<LocalSessionStore>();
        services.AddSingleton<DesktopAuthStateProvider>();
        // The forwarding factory makes AuthenticationStateProvider return the same
        // DesktopAuthStateProvider instance instead of creating a second one with separate state.
        services.AddSingleton<Microsoft.AspNetCore.Components.Authorization.AuthenticationStateProvider>(
            sp => sp.GetRequiredService<DesktopAuthStateProvider>());
        services.AddSingleton<Zugzwang.Application.Interfaces.IAuthService, DesktopAuthService>();

        services.AddAuthorizationCore();
    }

    /// <summary>
    /// Reads appsettings.json from the application base directory rather than the working
    /// directory; a missing file or FfeApi section returns default options.
    /// </summary>
    private static FfeApiOptions LoadFfeApiOptions()
    {
        var opts = new FfeApiOptions();
        var appSettingsPath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "appsettings.json");
        if (!System.IO.File.Exists(appSettingsPath)) return opts;

        try
        {
            var json = System.IO.File.ReadAllText(appSettingsPath);
            using var doc  = System.Text.Json.JsonDocument.Parse(json);
            if (!doc.RootElement.TryGetProperty("FfeApi", out var section)) return opts;

            // Enabled is applied only for a JSON boolean; a string such as "true" is ignored.
            if (section.TryGetProperty("Enabled", out var v) &&
                (v.ValueKind == System.Text.Json.JsonValueKind.True ||
                 v.ValueKind == System.Text.Json.JsonValueKind.False))
                opts.Enabled = v.GetBoolean();

            // An empty BaseUrl keeps the default, while ApiKey accepts an empty string. A
            // non-string value makes GetString throw, which the empty catch swallows.
            if (section.TryGetProperty("BaseUrl", out v) && v.GetString() is { Length: > 0 } bu)
                opts.BaseUrl = bu;

            if (section.TryGetProperty("ApiKey", out v) && v.GetString() is { } key)
                opts.ApiKey = key;
        }
        catch { }

        // After a parse or type error, the fields set before the failure remain and the rest keep
        // their defaults.
        return opts;
    }
}
