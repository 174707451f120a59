/*
 * Drives the Settings page, the account panel and the sign-out button through bUnit, with the real
 * services behind them. The first test flips the pairing-engine switch and checks both the static
 * PairingEngineOptions.Mode and the persisted setting, then saves to see a stored refresh interval
 * of 1 come back as 5. The second starts the Turso host and seeds an admin. It then creates an
 * account, changes its role and deletes it only by raising component events, and reads each
 * outcome back through IAuthService. The third wires real authorization around a marked session
 * and checks that signing out brings back the login overlay and clears the local session.
 */
using Bunit;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Enums;
using Zugzwang.Domain.PairingEngine;
using Zugzwang.Infrastructure.Auth;
using Zugzwang.Infrastructure.Sync;
using Zugzwang.SharedUI.Components;
using Zugzwang.SharedUI.Pages;
using Zugzwang.Tests.Sync;
using Zugzwang.Turso.Identity;

// DesktopAuthStateProvider & co. sont marqués « windows » : hors Windows, le stand-in ProtectedData les fait tourner.
#pragma warning disable CA1416

namespace Zugzwang.Tests.Screens;

/// <summary>Le moteur d'appariement et le fichier d'état local sont partagés par tout le processus : pas en parallèle.</summary>
[CollectionDefinition(nameof(SettingsAndUsersTests), DisableParallelization = true)]
public class SettingsAndUsersCollection;

/// <summary>La page Paramètres et le panneau de gestion des comptes, sur les vrais services.</summary>
[Collection(nameof(SettingsAndUsersTests))]
public class SettingsAndUsersTests
{
    /// <summary>
    /// Upper bound for every WaitForAssertion and WaitForState here, because alerts and dialogs
    /// change after the async handlers complete.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task Settings_switch_the_pairing_engine_and_save_a_refresh_interval_of_at_least_five_minutes()
    {
        await using var ctx = new ScreenTestContext();
        var store = ctx.Services.GetRequiredService<SyncSettingsStore>();
        // A stored interval of 1 gives the page a value below the five minutes asserted after
        // saving.
        store.Save(new SyncSettings { AutoRefreshIntervalMinutes = 1 }); // réglage illisible d'un ancien fichier
        ctx.RenderProviders();
        var page = ctx.Render<Parametres>();
        // The switch is picked by its label text, and Single throws if none or several match, so a
        // relabelled switch fails here.
        var engine = page.FindComponents<MudSwitch<bool>>().Single(s => s.Instance.Label!.Contains("moteur d'appariement"));
        try
        {
            // Raising ValueChanged inside the renderer's dispatcher stands in for a click, and
            // false selects the Stable engine.
            await page.InvokeAsync(() => engine.Instance.ValueChanged.InvokeAsync(false));
            Assert.Equal(PairingEngineMode.Stable, PairingEngineOptions.Mode);
            // A new SyncSettingsStore reads what was written out, not the page's copy, so this
            // proves the choice was persisted.
            Assert.False(new SyncSettingsStore().Load().UseFideBetaEngine); // relu au prochain démarrage
            // With the Stable engine selected, the page shows the fallback label.
            Assert.Contains("Historique (repli)", page.Markup);

            await page.InvokeAsync(() => engine.Instance.ValueChanged.InvokeAsync(true));
            Assert.Equal(PairingEngineMode.FideBeta, PairingEngineOptions.Mode);
            Assert.True(new SyncSettingsStore().Load().UseFideBetaEngine);
        }
        finally
        {
            // Mode is static and shared by the whole process, so it is put back to FideBeta even
            // when an assertion above fails; otherwise later tests would pair on the Stable
            // engine.
            PairingEngineOptions.Mode = PairingEngineMode.FideBeta;
        }

        page.FindAll("button").Single(b => b.TextContent.Contains("Enregistrer les reglages")).Click();
        // The stored 1 is raised to 5 when the settings are saved.
        Assert.Equal(5, new SyncSettingsStore().Load().AutoRefreshIntervalMinutes);
    }

    [Fact]
    public async Task User_panel_creates_an_account_with_its_role_changes_the_role_and_deletes_it_on_the_turso_stand_in()
    {
        // Each host brings its own cloud database file and local SQLite file.
        await using var host = await SyncTestHost.StartAsync();
        // Seeds the admin account, so before any creation the user list holds exactly one entry.
        await IdentitySeeder.SeedAsync(host.Get<UserManager<ZugzwangUser>>(), host.Get<RoleManager<ZugzwangRole>>(), "Admin123!");
        var auth = host.Get<IAuthService>();
        await using var ctx = new ScreenTestContext();
        // Registers the host's auth service, so the panel writes to the same Turso identity stores
        // that the assertions read.
        ctx.Services.AddSingleton(auth);
        var providers = ctx.RenderProviders();
        var panel = ctx.Render<UserManagementPanel>();
        // Create, Shows and Set wrap component events. Shows waits, because the alert text appears
        // only after the async handler finishes. Set's index is the text field's render position:
        // 0 user name, 1 display name, 2 password.
        Task Create() => panel.InvokeAsync(() => panel.FindComponents<MudButton>().Single(b => b.Markup.Contains("Creer")).Instance.OnClick.InvokeAsync());
        void Shows(string text) => panel.WaitForAssertion(() => Assert.Contains(text, panel.Find(".mud-alert").TextContent), Wait);
        Task Set(int field, string value) => panel.InvokeAsync(() => panel.FindComponents<MudTextField<string>>()[field].Instance.ValueChanged.InvokeAsync(value));

        await Create();
        // Clicking with empty fields is rejected by the panel before anything is written.
        Shows("Nom d'utilisateur et mot de passe requis.");
        await Set(0, "arbitre1");
        await Set(1, "Jean Arbitre");
        await Set(2, "faible");
        await Create();
        // 'faible' is refused by the identity password rules, the error is shown and no account is
        // stored.
        Shows("Erreur :");
        Assert.Single(await auth.GetAllUsersAsync()); // l'admin seul

        await Set(2, "Arbitre1!");
        // Select 0 is the role list of the creation form.
        await panel.InvokeAsync(() => panel.FindComponents<MudSelect<string>>()[0].Instance.ValueChanged.InvokeAsync("Admin"));
        await Create();
        Shows("Compte 'arbitre1' cree avec succes.");
        var created = (await auth.GetAllUsersAsync()).Single(u => u.UserName == "arbitre1");
        Assert.Equal(("Jean Arbitre", "Admin"), (created.DisplayName, created.Role));

        // Ligne du nouveau compte (l'admin n'a ni liste de rôle ni bouton de suppression).
        panel.WaitForState(() => panel.FindComponents<MudSelect<string>>().Count == 2, Wait);
        // Index 0 is still the creation form and index 1 the new account's row. The admin row has
        // no select, so a count of 2 means the row has rendered.
        await panel.InvokeAsync(() => panel.FindComponents<MudSelect<string>>()[1].Instance.ValueChanged.InvokeAsync("Arbitre"));
        Assert.Equal("Arbitre", (await auth.GetAllUsersAsync()).Single(u => u.Id == created.Id).Role);

        // The only icon button is the new row's delete button, and it opens a confirmation dialog
        // that the providers render, not the panel.
        panel.FindComponent<MudIconButton>().Find("button").Click();
        // Retried until the dialog's 'Supprimer' button exists, then clicked once.
        providers.WaitForAssertion(() => providers.FindAll("button").Single(b => b.TextContent.Trim() == "Supprimer").Click(), Wait);
        Shows("Compte 'arbitre1' supprime.");
        Assert.DoesNotContain(await auth.GetAllUsersAsync(), u => u.Id == created.Id);
    }

    [Fact]
    public async Task Signing_out_where_the_user_name_shows_brings_back_the_login_screen()
    {
        await using var ctx = new ScreenTestContext();
        // La vraie session locale et la vraie autorisation, comme MainWindow les câble.
        ctx.Services.AddAuthorizationCore();
        // The real default authorization service and policy provider are registered, not a test
        // substitute.
        ctx.Services.AddSingleton<IAuthorizationService, DefaultAuthorizationService>();
        ctx.Services.AddSingleton<IAuthorizationPolicyProvider, DefaultAuthorizationPolicyProvider>();
        // AuthenticationStateProvider resolves to the same DesktopAuthStateProvider singleton, so
        // the user marked on it is the one the layout sees.
        ctx.Services.AddSingleton<AuthenticationStateProvider>(sp => sp.GetRequiredService<DesktopAuthStateProvider>());
        // The user is marked before rendering, so the overlay shows its child content instead of
        // the login screen.
        ctx.Services.GetRequiredService<DesktopAuthStateProvider>().MarkUserAsAuthenticated(new SessionData
            { UserId = "u1", UserName = "arbitre1", DisplayName = "Jean Arbitre", Role = "Arbitre", ExpiresUtc = DateTime.UtcNow.AddHours(1) });

        // LoginOverlay wraps MainLayout with a plain "Page" body, rebuilding the app shell.
        var app = ctx.Render<LoginOverlay>(p => p.Add(x => x.ChildContent, b =>
        {
            b.OpenComponent<MainLayout>(0);
            b.AddComponentParameter(1, nameof(MainLayout.Body), (RenderFragment)(page => page.AddContent(0, "Page")));
            b.CloseComponent();
        }));
        // The user pill shows the user name, not the display name.
        Assert.Equal("arbitre1", app.Find(".zg-user-pill").TextContent);
        app.FindAll("button").Single(b => b.TextContent.Trim() == "Se déconnecter").Click();

        app.WaitForAssertion(() => Assert.Contains("Connexion requise", app.Markup), Wait);
        // Signing out also deletes the stored session, so a new store loads nothing.
        Assert.Null(new LocalSessionStore().Load());
    }
}
