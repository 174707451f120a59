/*
 * Renders the settings page in code rather than markup, with three sections: the FFE / FIDE data
 * source, and, for the Admin role only, the pairing engine and automatic refresh. Settings are
 * loaded from the store at startup. The two switches immediately change the live options objects
 * and persist the whole settings object. Auto-refresh edits stay in memory until the save button
 * is clicked. The API health check runs only when the API is enabled and a key is present. Its
 * in-flight flag and result drive which alert the data-source section shows.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Domain.PairingEngine;
using Zugzwang.Infrastructure.Services;
using Zugzwang.Infrastructure.Sync;
using Zugzwang.SharedUI.Components;

namespace Zugzwang.SharedUI.Pages;

/// <summary>
/// Page de reglages de l'application : source de recuperation des donnees FFE / FIDE
/// (API ChessXP ou recuperation classique des sites), moteur d'appariement (FIDE ou
/// historique), ainsi que le rafraichissement automatique des tournois importes.
/// Le moteur d'appariement et le rafraichissement automatique sont reserves aux administrateurs.
/// </summary>
[Route("/parametres")]
public class Parametres : ComponentBase
{
    private const string DataSourceIcon = "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><g><path d=\"M21.5,14.98c-0.02,0-0.03,0-0.05,0.01C21.2,13.3,19.76,12,18,12c-1.4,0-2.6,0.83-3.16,2.02C13.26,14.1,12,15.4,12,17 c0,1.66,1.34,3,3,3l6.5-0.02c1.38,0,2.5-1.12,2.5-2.5S22.88,14.98,21.5,14.98z M10,4.26v2.09C7.67,7.18,6,9.39,6,12 c0,1.77,0.78,3.34,2,4.44V14h2v6H4v-2h2.73C5.06,16.54,4,14.4,4,12C4,8.27,6.55,5.15,10,4.26z M20,6h-2.73 c1.43,1.26,2.41,3.01,2.66,5l-2.02,0C17.68,9.64,16.98,8.45,16,7.56V10h-2V4h6V6z\"/></g></g>";
    private const string PairingEngineIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M8.4,18.2C8.78,18.7,9,19.32,9,20c0,1.66-1.34,3-3,3s-3-1.34-3-3s1.34-3,3-3c0.44,0,0.85,0.09,1.23,0.26l1.41-1.77 c-0.92-1.03-1.29-2.39-1.09-3.69l-2.03-0.68C4.98,11.95,4.06,12.5,3,12.5c-1.66,0-3-1.34-3-3s1.34-3,3-3s3,1.34,3,3 c0,0.07,0,0.14-0.01,0.21l2.03,0.68c0.64-1.21,1.82-2.09,3.22-2.32l0-2.16C9.96,5.57,9,4.4,9,3c0-1.66,1.34-3,3-3s3,1.34,3,3 c0,1.4-0.96,2.57-2.25,2.91v2.16c1.4,0.23,2.58,1.11,3.22,2.32l2.03-0.68C18,9.64,18,9.57,18,9.5c0-1.66,1.34-3,3-3s3,1.34,3,3 s-1.34,3-3,3c-1.06,0-1.98-0.55-2.52-1.37l-2.03,0.68c0.2,1.29-0.16,2.650-1.09,3.69l1.41,1.77C17.15,17.09,17.56,17,18,17 c1.66,0,3,1.34,3,3s-1.34,3-3,3s-3-1.34-3-3c0-0.68,0.22-1.3,0.6-1.8l-1.41-1.77c-1.35,0.75-3.01,0.76-4.37,0L8.4,18.2z\"/>";
    private const string AutoRefreshIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M12 4V1L8 5l4 4V6c3.31 0 6 2.69 6 6 0 1.01-.25 1.97-.7 2.8l1.46 1.46C19.54 15.03 20 13.570 20 12c0-4.42-3.58-8-8-8zm0 14c-3.31 0-6-2.69-6-6 0-1.01.25-1.97.7-2.8L5.24 7.74C4.46 8.97 4 10.43 4 12c0 4.42 3.58 8 8 8v3l4-4-4-4v3z\"/>";
    private const string SaveIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M17 3H5c-1.11 0-2 .9-2 2v14c0 1.1.89 2 2 2h14c1.1 0 2-.9 2-2V7l-4-4zm-5 16c-1.66 0-3-1.34-3-3s1.34-3 3-3 3 1.34 3 3-1.34 3-3 3zm3-10H5V5h10v4z\"/>";

    /// <summary>
    /// Choices offered by the interval select: each Minutes value becomes a MudSelectItem value and
    /// its Label the visible text. SaveSettings enforces only the 5-minute floor, not membership in
    /// this list.
    /// </summary>
    private static readonly (int Minutes, string Label)[] IntervalOptions =
    {
        (5, "Toutes les 5 minutes"),
        (10, "Toutes les 10 minutes"),
        (15, "Toutes les 15 minutes"),
        (30, "Toutes les 30 minutes"),
        (60, "Toutes les heures"),
    };

    // Toggle affiche (etat courant de la source de recuperation des donnees).
    private bool _useFfeApi;
    /// <summary>
    /// Mirrors PairingEngineOptions.Mode: true when the mode is FideBeta, false when it is Stable.
    /// </summary>
    private bool _useFideBetaEngine;

    // Reglages a afficher / sauvegarder (rafraichissement automatique),
    // charges du fichier local au demarrage.
    private SyncSettings _settings = new();

    // Sante de l'API FFE / FIDE.
    private FfeApiHealth? _health;
    /// <summary>
    /// True only while RefreshHealthAsync awaits the API. The data-source section shows a spinner
    /// instead of an alert while it is set.
    /// </summary>
    private bool _checkingHealth;

    [Inject]
    private FfeApiService FfeApi { get; set; } = default!;

    /// <summary>
    /// The injected options instance is modified directly when the data-source switch changes, so
    /// its Enabled value is what the rest of the app reads.
    /// </summary>
    [Inject]
    private FfeApiOptions FfeApiOptions { get; set; } = default!;

    [Inject]
    private ExternalAutoRefreshTimer AutoRefresh { get; set; } = default!;

    [Inject]
    private ISnackbar Snackbar { get; set; } = default!;

    [Inject]
    private SyncSettingsStore SettingsStore { get; set; } = default!;

    /// <summary>
    /// Sequence numbers here are fixed per call site. The helpers wrap their output in OpenRegion,
    /// so each helper can restart its own numbering at 0 without clashing with the caller's.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-header");
        builder.OpenElement(2, "div");
        AddText(builder, 3, Typo.h4, null, "Parametres");
        AddText(builder, 4, Typo.body2, "header-subtitle", "Options de l'application");
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenComponent<MudContainer>(5);
        builder.AddComponentParameter(6, "MaxWidth", MaxWidth.Small);
        builder.AddComponentParameter(7, "Class", "px-0");
        // The data-source section is built inside the container's child content, which has its own
        // builder and numbering.
        builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(content => AddPaper(content, 0, RenderDataSource)));
        builder.CloseComponent();

        // Sections reservees aux administrateurs.
        builder.OpenComponent<AuthorizeView>(9);
        // Only users in the Admin role see the pairing-engine and auto-refresh sections. Everyone
        // else sees just the page header and the data-source section.
        builder.AddComponentParameter(10, "Roles", "Admin");
        // The authentication state is ignored; the method group RenderAdminSettings is returned as
        // the RenderFragment to render.
        builder.AddComponentParameter(11, "Authorized", (RenderFragment<AuthenticationState>)(_ => RenderAdminSettings));
        builder.CloseComponent();
    }

    /// <summary>
    /// Shows the data-source switch and the active source. When the API is selected, it also shows
    /// one of four states: missing key, check in progress, reachable, or unreachable.
    /// </summary>
    private void RenderDataSource(RenderTreeBuilder builder)
    {
        AddSectionTitle(builder, 0, DataSourceIcon, "Source des donnees FFE et FIDE");
        AddDescription(builder, 1,
            "Choisit comment Zugzwang recupere les informations FFE (classements, licence, club, categorie) " +
            "et la recherche FIDE lors d'un enrichissement. Par defaut : recuperation classique depuis les " +
            "sites de la FFE et de la FIDE. L'API ChessXP est plus rapide ; en cas d'indisponibilite, " +
            "Zugzwang revient automatiquement a la recuperation classique.");

        // The switch does not write to _useFfeApi itself. ValueChanged routes through
        // OnUseFfeApiChanged, which updates the field, the options, and the store together.
        builder.OpenComponent<MudSwitch<bool>>(2);
        builder.AddComponentParameter(3, "Value", _useFfeApi);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnUseFfeApiChanged));
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "Label", "Utiliser l'API ChessXP pour la FFE et la FIDE (plus rapide)");
        builder.CloseComponent();

        AddActiveLabel(builder, 7, "Source active : ",
            _useFfeApi ? "API ChessXP (FFE + FIDE)" : "Recuperation classique (sites FFE / FIDE)");

        // The missing-key warning takes precedence: with no key, no health check is ever started,
        // so the health branches below would show nothing.
        if (_useFfeApi && string.IsNullOrWhiteSpace(FfeApiOptions.ApiKey))
        {
            AddAlert(builder, 8, Severity.Warning, content => content.AddContent(0,
                "Aucune cle API n'est configuree : l'API echouera et Zugzwang utilisera " +
                "automatiquement la recuperation classique."));
        }
        else if (_useFfeApi)
        {
            // Each branch uses its own sequence numbers (9, 16, 17), so the diff treats spinner,
            // success and warning as different content. If _health is still null and no check is
            // running, no alert appears.
            if (_checkingHealth)
            {
                builder.OpenElement(9, "div");
                builder.AddAttribute(10, "class", "d-flex align-center mt-3");
                builder.AddAttribute(11, "style", "gap:8px;");
                builder.OpenComponent<MudProgressCircular>(12);
                builder.AddComponentParameter(13, "Size", Size.Small);
                builder.AddComponentParameter(14, "Indeterminate", true);
                builder.CloseComponent();
                AddText(builder, 15, Typo.body2, null, "Verification de l'API…");
                builder.CloseElement();
            }
            else if (_health is { Reachable: true })
            {
                AddAlert(builder, 16, Severity.Success, RenderHealthReachable);
            }
            else if (_health is { Reachable: false })
            {
                AddAlert(builder, 17, Severity.Warning, RenderHealthUnreachable);
            }
        }
    }

    /// <summary>
    /// Builds the success text. The date part is added only when the API reports a last refresh.
    /// For example, a refresh reported three days old reads " Donnees mises a jour le 12/03/2024
    /// (il y a 3 j).", with the date converted to local time.
    /// </summary>
    private void RenderHealthReachable(RenderTreeBuilder builder)
    {
        builder.AddContent(0, "API joignable.");
        if (_health?.LastRefreshUtc is DateTimeOffset lastRefresh)
        {
            builder.AddContent(1, " Donnees mises a jour le ");
            builder.AddContent(2, lastRefresh.ToLocalTime().ToString("dd/MM/yyyy"));
            // _health is known to be non-null here because the pattern above matched its
            // LastRefreshUtc. A null StaleDays adds an empty string rather than skipping the
            // frame.
            builder.AddContent(3, _health.StaleDays is int staleDays ? $" (il y a {staleDays} j)" : "");
            builder.AddContent(4, ".");
        }
    }

    /// <summary>
    /// Builds the failure text. The API error is inserted in parentheses only when it is non-blank,
    /// for example " (timeout)", so a missing error leaves "API injoignable : ...".
    /// </summary>
    private void RenderHealthUnreachable(RenderTreeBuilder builder)
    {
        builder.AddContent(0, "API injoignable");
        builder.AddContent(1, string.IsNullOrWhiteSpace(_health?.Error) ? "" : " (" + _health!.Error + ")");
        builder.AddContent(2, " : Zugzwang utilisera automatiquement la recuperation classique.");
    }

    /// <summary>
    /// Groups the admin-only sections with one save button. That button writes _settings, including
    /// the auto-refresh switch and interval, which have no other save path.
    /// </summary>
    private void RenderAdminSettings(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudContainer>(0);
        builder.AddComponentParameter(1, "MaxWidth", MaxWidth.Small);
        builder.AddComponentParameter(2, "Class", "px-0");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            AddPaper(content, 0, RenderPairingEngine);
            AddPaper(content, 1, RenderAutoRefresh);

            content.OpenElement(2, "div");
            content.AddAttribute(3, "class", "d-flex justify-end");
            content.OpenComponent<MudButton>(4);
            content.AddComponentParameter(5, "Variant", Variant.Filled);
            content.AddComponentParameter(6, "Color", Color.Primary);
            content.AddComponentParameter(7, "StartIcon", SaveIcon);
            // SaveSettings is synchronous and takes no arguments; the factory still wraps it as a
            // MouseEventArgs callback so the component re-renders after the click.
            content.AddComponentParameter(8, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, SaveSettings));
            content.AddComponentParameter(9, "ChildContent", (RenderFragment)(label => label.AddContent(0, "Enregistrer les reglages")));
            content.CloseComponent();
            content.CloseElement();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Unlike the auto-refresh controls, this switch takes effect and is persisted immediately,
    /// without the save button.
    /// </summary>
    private void RenderPairingEngine(RenderTreeBuilder builder)
    {
        AddSectionTitle(builder, 0, PairingEngineIcon, "Moteur d'appariement");
        AddDescription(builder, 1,
            "Le moteur « FIDE » (par defaut) suit les regles d'appariement FIDE et a ete valide en " +
            "cross-validation sur de nombreux tournois. Le moteur « Historique » est l'ancien moteur, " +
            "conserve uniquement en repli / pour comparaison. Laissez le FIDE active sauf raison " +
            "particuliere.");

        builder.OpenComponent<MudSwitch<bool>>(2);
        builder.AddComponentParameter(3, "Value", _useFideBetaEngine);
        builder.AddComponentParameter(4, "ValueChanged", EventCallback.Factory.Create<bool>(this, OnUseFideBetaEngineChanged));
        builder.AddComponentParameter(5, "Color", Color.Primary);
        builder.AddComponentParameter(6, "Label", "Utiliser le moteur d'appariement FIDE (recommande)");
        builder.CloseComponent();

        AddActiveLabel(builder, 7, "Moteur actif : ",
            _useFideBetaEngine ? "FIDE (par defaut)" : "Historique (repli)");
    }

    /// <summary>
    /// The switch and select write straight into _settings, so their changes are only in memory
    /// until Enregistrer is clicked.
    /// </summary>
    private void RenderAutoRefresh(RenderTreeBuilder builder)
    {
        AddSectionTitle(builder, 0, AutoRefreshIcon, "Rafraichissement automatique des tournois importes");
        AddDescription(builder, 1,
            "Re-recupere periodiquement les donnees depuis la source (chess-results.com) " +
            "pour chaque tournoi importe en cours, puis les publie en ligne.");

        builder.OpenComponent<MudSwitch<bool>>(2);
        builder.AddComponentParameter(3, "Color", Color.Primary);
        builder.AddComponentParameter(4, "Label", "Activer le rafraichissement automatique");
        builder.AddComponentParameter(5, "Value", _settings.AutoRefreshEnabled);
        // Assigning the field inside an EventCallback triggers a re-render, which re-evaluates
        // Disabled on the interval select below.
        builder.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<bool>(this, value => _settings.AutoRefreshEnabled = value));
        builder.CloseComponent();

        builder.OpenComponent<MudSelect<int>>(7);
        builder.AddComponentParameter(8, "Label", "Intervalle");
        builder.AddComponentParameter(9, "Variant", Variant.Outlined);
        builder.AddComponentParameter(10, "Margin", Margin.Dense);
        builder.AddComponentParameter(11, "Class", "mt-3");
        // The interval is greyed out while auto-refresh is off, but its stored value is kept.
        builder.AddComponentParameter(12, "Disabled", !_settings.AutoRefreshEnabled);
        builder.AddComponentParameter(13, "Style", "max-width:240px;");
        builder.AddComponentParameter(14, "Value", _settings.AutoRefreshIntervalMinutes);
        builder.AddComponentParameter(15, "ValueChanged", EventCallback.Factory.Create<int>(this, value => _settings.AutoRefreshIntervalMinutes = value));
        builder.AddComponentParameter(16, "ChildContent", (RenderFragment)(items =>
        {
            // One MudSelectItem is emitted per option, each with sequence 0. That works because
            // every item is a separate open and close of the same component frame.
            foreach (var option in IntervalOptions)
            {
                items.OpenComponent<MudSelectItem<int>>(0);
                items.AddComponentParameter(1, "Value", option.Minutes);
                items.AddComponentParameter(2, "ChildContent", (RenderFragment)(label => label.AddContent(0, option.Label)));
                items.CloseComponent();
            }
        }));
        builder.CloseComponent();

        builder.OpenElement(17, "div");
        builder.AddAttribute(18, "class", "mt-3");
        builder.OpenComponent<SyncStatusIndicator>(19);
        // The indicator is given the injected auto-refresh timer as its source. The three labels
        // are what it shows for running, last-run and disabled states.
        builder.AddComponentParameter(20, "Source", AutoRefresh);
        builder.AddComponentParameter(21, "RunningLabel", "Rafraichissement en cours...");
        builder.AddComponentParameter(22, "LastLabel", "Dernier rafraichissement");
        builder.AddComponentParameter(23, "DisabledLabel", "Rafraichissement automatique desactive");
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Wraps a section in an elevated paper card with padding and bottom margin. Used for every
    /// settings section so they look alike.
    /// </summary>
    private static void AddPaper(RenderTreeBuilder builder, int sequence, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "pa-4 mb-4");
        builder.AddComponentParameter(3, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Emits a MudText with the given typography. When cssClass is null, the Class parameter is
    /// left out and sequence 2 is simply skipped.
    /// </summary>
    private static void AddText(RenderTreeBuilder builder, int sequence, Typo typo, string? cssClass, string text)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", typo);
        if (cssClass is not null)
        {
            builder.AddComponentParameter(2, "Class", cssClass);
        }
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content => content.AddContent(0, text)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Section heading: the SVG icon markup is passed to MudIcon with a right margin, followed by
    /// the title text in the same h6.
    /// </summary>
    private static void AddSectionTitle(RenderTreeBuilder builder, int sequence, string icon, string title)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.h6);
        builder.AddComponentParameter(2, "Class", "mb-1");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIcon>(0);
            content.AddComponentParameter(1, "Icon", icon);
            content.AddComponentParameter(2, "Class", "mr-2");
            content.CloseComponent();
            content.AddContent(3, title);
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Secondary-coloured body text with bottom margin, shared by the three section descriptions.
    /// </summary>
    private static void AddDescription(RenderTreeBuilder builder, int sequence, string text)
    {
        AddText(builder, sequence, Typo.body2, "mb-3 mud-text-secondary", text);
    }

    /// <summary>
    /// Renders "label value" with the value in bold, such as "Moteur actif : FIDE (par defaut)".
    /// </summary>
    private static void AddActiveLabel(RenderTreeBuilder builder, int sequence, string label, string value)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        builder.AddComponentParameter(1, "Typo", Typo.body2);
        builder.AddComponentParameter(2, "Class", "mt-2");
        builder.AddComponentParameter(3, "ChildContent", (RenderFragment)(content =>
        {
            content.AddContent(0, label);
            content.OpenElement(1, "strong");
            content.AddContent(2, value);
            content.CloseElement();
        }));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// Dense alert with top margin; the caller supplies the body as a fragment so it can mix static
    /// and computed text.
    /// </summary>
    private static void AddAlert(RenderTreeBuilder builder, int sequence, Severity severity, RenderFragment content)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudAlert>(0);
        builder.AddComponentParameter(1, "Severity", severity);
        builder.AddComponentParameter(2, "Dense", true);
        builder.AddComponentParameter(3, "Class", "mt-3");
        builder.AddComponentParameter(4, "ChildContent", content);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    /// <summary>
    /// _settings is loaded for the auto-refresh controls. The two switches read the live option
    /// values, not the stored ones, so they show what is actually in effect.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        _settings = SettingsStore.Load();

        _useFfeApi = FfeApiOptions.Enabled;
        // PairingEngineOptions is accessed statically, so its Mode is shared process-wide rather
        // than per page or per user.
        _useFideBetaEngine = PairingEngineOptions.Mode == Zugzwang.Domain.Enums.PairingEngineMode.FideBeta;

        // On ne verifie la sante de l'API que si elle est effectivement activee.
        if (_useFfeApi && !string.IsNullOrWhiteSpace(FfeApiOptions.ApiKey))
        {
            // The first render waits for this check to finish, after which Blazor renders again
            // with _health set.
            await RefreshHealthAsync();
        }
    }

    /// <summary>
    /// Applies the data-source choice live, persists it, and notifies the user. The check is then
    /// refreshed, or the health cleared, to match the new state.
    /// </summary>
    private async Task OnUseFfeApiChanged(bool value)
    {
        _useFfeApi = value;
        FfeApiOptions.Enabled = value;

        // Persiste le choix pour le prochain demarrage.
        _settings.UseFfeApi = value;
        // Saves the whole settings object, so any unsaved auto-refresh edits made on the page are
        // written at the same time.
        SettingsStore.Save(_settings);

        Snackbar.Add(
            value
                ? "Source FFE / FIDE : API ChessXP (repli automatique si indisponible)."
                : "Source FFE / FIDE : recuperation classique (sites FFE / FIDE).",
            Severity.Success);

        if (value && !string.IsNullOrWhiteSpace(FfeApiOptions.ApiKey))
        {
            await RefreshHealthAsync();
        }
        else
        {
            // Clearing the result means a stale success or failure does not reappear the next time
            // the API is enabled.
            _health = null;
        }
    }

    /// <summary>
    /// Switches the static engine mode at once: true selects FideBeta, false selects Stable. The
    /// choice is stored in _settings and saved immediately.
    /// </summary>
    private void OnUseFideBetaEngineChanged(bool value)
    {
        _useFideBetaEngine = value;
        PairingEngineOptions.Mode = value
            ? Zugzwang.Domain.Enums.PairingEngineMode.FideBeta
            : Zugzwang.Domain.Enums.PairingEngineMode.Stable;

        // Persiste le choix pour le prochain demarrage.
        _settings.UseFideBetaEngine = value;
        SettingsStore.Save(_settings);

        Snackbar.Add(
            value
                ? "Moteur d'appariement : FIDE 2 phases (beta)."
                : "Moteur d'appariement : Stable (production).",
            Severity.Success);
    }

    /// <summary>
    /// Order matters: the flag is set and the old result cleared before StateHasChanged, so the
    /// spinner appears while the request is pending.
    /// </summary>
    private async Task RefreshHealthAsync()
    {
        _checkingHealth = true;
        _health = null;
        StateHasChanged();

        try
        {
            // If CheckHealthAsync throws, the exception propagates to the caller and _health stays
            // null.
            _health = await FfeApi.CheckHealthAsync();
        }
        finally
        {
            // Reset in finally so a failed request cannot leave the spinner showing.
            _checkingHealth = false;
        }
    }

    private void SaveSettings()
    {
        // Intervals below 5 minutes are raised to 5, for example 0 becomes 5. Any value of 5 or
        // more is kept as is.
        if (_settings.AutoRefreshIntervalMinutes < 5)
        {
            _settings.AutoRefreshIntervalMinutes = 5;
        }

        SettingsStore.Save(_settings);
        Snackbar.Add("Reglages enregistres.", Severity.Success);
    }
}
