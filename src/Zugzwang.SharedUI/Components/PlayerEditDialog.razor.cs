using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;
using MudBlazor;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// A dialog that creates a Player or edits ExistingPlayer in place. The render tree is built by
/// hand and the dialog closes with Ok(true) after any successful write.
/// </summary>
public class PlayerEditDialog : ComponentBase
{
    [CascadingParameter] private IMudDialogInstance MudDialog { get; set; } = null!;

    [Parameter] public Player? ExistingPlayer { get; set; }

    /// <summary>Données pré-remplies venant de la recherche unifiée.</summary>
    [Parameter] public UnifiedPlayerDto? InitialSearchData { get; set; }

    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private IPlayerRepository PlayerRepo { get; set; } = null!;

    /// <summary>
    /// Edit mode depends only on whether ExistingPlayer was passed. It drives the title, the button
    /// text, the search button, the identifier warning and the duplicate exclusion.
    /// </summary>
    private bool IsEdit => ExistingPlayer is not null;
    private bool _saving;

    private string  _lastName    = string.Empty;
    private string  _firstName   = string.Empty;
    private int?    _eloStandard;
    private int?    _eloRapid;
    private int?    _eloBlitz;
    private int?    _nationalRating;
    private int?    _nationalRatingRapid;
    private int?    _nationalRatingBlitz;
    private FideTitle _fideTitle  = FideTitle.None;
    private Gender  _gender       = Gender.Unknown;
    private string? _federation;
    private string? _club;
    private string? _fideId;
    private string? _nationalId;
    private DateTime? _birthDate;
    /// <summary>True quand la date vient de l'import public FIDE et ne contient
    /// que l'annee (mois/jour fictifs a Jan 1). Affiche un message d'aide au
    /// lieu de presenter l'1er janvier comme une vraie date.</summary>
    private bool _birthDateIsYearOnly;

    /// <summary>
    /// Any change through the picker clears the year-only flag, including clearing the date. A null
    /// date therefore never carries the flag.
    /// </summary>
    private void OnBirthDateChanged(DateTime? newDate)
    {
        _birthDate = newDate;
        // Dès que l'utilisateur choisit explicitement une date (jusqu'au jour),
        // c'est désormais une vraie date et le mode "année seulement" est levé.
        _birthDateIsYearOnly = false;
    }
    private string? _licenceType;
    private string? _ageCategory;

    // ---- Rendu ----

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are fixed literals for each call site, as Blazor's diff expects. Do not
        // compute them at runtime.
        builder.OpenComponent<MudDialog>(0);
        builder.AddAttribute(1, "TitleContent", (RenderFragment)RenderTitle);
        builder.AddAttribute(2, "DialogContent", (RenderFragment)RenderContent);
        builder.AddAttribute(3, "DialogActions", (RenderFragment)RenderActions);
        builder.CloseComponent();
    }

    private void RenderTitle(RenderTreeBuilder b)
    {
        b.OpenElement(0, "div");
        b.AddAttribute(1, "style", "display:flex;justify-content:space-between;align-items:center;width:100%;");

        b.OpenComponent<MudText>(2);
        b.AddComponentParameter(3, "Typo", Typo.h6);
        b.AddAttribute(4, "ChildContent", (RenderFragment)(title =>
        {
            title.OpenComponent<MudIcon>(0);
            title.AddComponentParameter(1, "Icon", IsEdit ? Icons.Material.Filled.Edit : Icons.Material.Filled.PersonAdd);
            title.AddComponentParameter(2, "Class", "mr-2");
            title.CloseComponent();
            title.AddContent(3, IsEdit ? "Modifier le joueur" : "Ajouter un joueur");
        }));
        b.CloseComponent();

        // The search button exists only in creation mode, so an edit can only receive unified data
        // through InitialSearchData.
        if (!IsEdit)
        {
            b.OpenComponent<MudTooltip>(5);
            b.AddComponentParameter(6, "Text", "Rechercher un joueur (FFE + FIDE)");
            b.AddAttribute(7, "ChildContent", (RenderFragment)(tip =>
            {
                tip.OpenComponent<MudButton>(0);
                tip.AddComponentParameter(1, "Variant", Variant.Outlined);
                tip.AddComponentParameter(2, "Size", Size.Small);
                tip.AddComponentParameter(3, "Color", Color.Primary);
                tip.AddComponentParameter(4, "StartIcon", Icons.Material.Filled.PersonSearch);
                tip.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenPlayerSearch));
                tip.AddAttribute(6, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Rechercher")));
                tip.CloseComponent();
            }));
            b.CloseComponent();
        }

        b.CloseElement();
    }

    private void RenderContent(RenderTreeBuilder b)
    {
        b.OpenComponent<MudGrid>(0);
        b.AddComponentParameter(1, "Spacing", 2);
        b.AddAttribute(2, "ChildContent", (RenderFragment)(grid =>
        {
            // Identité
            AddItem(grid, 0, SectionHeader("Identite", "mt-1", null), sm: null, md: null);
            AddItem(grid, 1, TextField("Nom", _lastName, v => _lastName = v, requiredError: "Le nom est obligatoire"));
            AddItem(grid, 2, TextField("Prenom", _firstName, v => _firstName = v, requiredError: "Le prenom est obligatoire"));
            AddItem(grid, 3, SelectField("Genre", _gender, v => _gender = v, false,
                (Gender.Unknown, "Non précisé"),
                (Gender.Male, "Masculin"),
                (Gender.Female, "Féminin")));
            AddItem(grid, 4, RenderBirthDate);
            AddItem(grid, 5, TextField("Club", _club, v => _club = v, maxLength: 100), md: 8);

            // Données FIDE
            AddItem(grid, 6, SectionHeader("Donnees FIDE (international)", "mt-3",
                "Laisser vide si le joueur n'est pas classe FIDE a cette cadence (un champ vide = non classe FIDE)."),
                sm: null, md: null);
            AddItem(grid, 7, TextField("ID FIDE", _fideId, v => _fideId = v, maxLength: 15));
            AddItem(grid, 8, SelectField("Titre FIDE", _fideTitle, v => _fideTitle = v, false,
                (FideTitle.None, "Aucun"),
                (FideTitle.GM, "GM"),
                (FideTitle.WGM, "WGM"),
                (FideTitle.IM, "IM"),
                (FideTitle.WIM, "WIM"),
                (FideTitle.FM, "FM"),
                (FideTitle.WFM, "WFM"),
                (FideTitle.CM, "CM"),
                (FideTitle.WCM, "WCM")));
            AddItem(grid, 9, TextField("Federation (code 3 lettres)", _federation, v => _federation = v, maxLength: 3));
            AddItem(grid, 10, NumericField("Elo standard FIDE", "Parties longues (cadence lente)", _eloStandard, v => _eloStandard = v));
            AddItem(grid, 11, NumericField("Elo rapide FIDE", "Vide = non classe FIDE en rapide", _eloRapid, v => _eloRapid = v));
            AddItem(grid, 12, NumericField("Elo blitz FIDE", "Vide = non classe FIDE en blitz", _eloBlitz, v => _eloBlitz = v));

            // Données nationales
            AddItem(grid, 13, SectionHeader("Donnees nationales (FFE)", "mt-3",
                "Classements federaux (non FIDE). Servent de repli pour l'appariement quand l'Elo FIDE de la cadence manque."),
                sm: null, md: null);
            AddItem(grid, 14, TextField("ID Federal (ex: FFE A12345)", _nationalId, v => _nationalId = v, maxLength: 10));
            AddItem(grid, 15, SelectField("Type de licence (FFE)", _licenceType, v => _licenceType = v, true,
                ("A", "A"),
                ("B", "B")));
            AddItem(grid, 16, TextField("Categorie d'age (FFE)", _ageCategory, v => _ageCategory = v, maxLength: 10));
            AddItem(grid, 17, NumericField("Classement national (lent)", "Elo standard FFE — repli si pas d'Elo FIDE", _nationalRating, v => _nationalRating = v));
            AddItem(grid, 18, NumericField("Classement national rapide", "Elo rapide FFE — repli si pas d'Elo rapide FIDE", _nationalRatingRapid, v => _nationalRatingRapid = v));
            AddItem(grid, 19, NumericField("Classement national blitz", "Elo blitz FFE — repli si pas d'Elo blitz FIDE", _nationalRatingBlitz, v => _nationalRatingBlitz = v));
        }));
        b.CloseComponent();
    }

    private void RenderActions(RenderTreeBuilder b)
    {
        b.OpenComponent<MudButton>(0);
        b.AddComponentParameter(1, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        b.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, "Annuler")));
        b.CloseComponent();

        b.OpenComponent<MudButton>(3);
        b.AddComponentParameter(4, "Variant", Variant.Filled);
        b.AddComponentParameter(5, "Color", Color.Primary);
        b.AddComponentParameter(6, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        b.AddComponentParameter(7, "Disabled", _saving);
        b.AddAttribute(8, "ChildContent", (RenderFragment)(c =>
        {
            if (_saving)
            {
                c.OpenComponent<MudProgressCircular>(0);
                c.AddComponentParameter(1, "Size", Size.Small);
                c.AddComponentParameter(2, "Indeterminate", true);
                c.AddComponentParameter(3, "Class", "mr-2");
                c.CloseComponent();
            }
            c.AddContent(4, IsEdit ? "Enregistrer" : "Ajouter");
        }));
        b.CloseComponent();
    }

    private void RenderBirthDate(RenderTreeBuilder b)
    {
        b.OpenComponent<MudDatePicker>(0);
        b.AddComponentParameter(1, "Date", _birthDate);
        b.AddComponentParameter(2, "DateChanged", EventCallback.Factory.Create<DateTime?>(this, OnBirthDateChanged));
        // In year-only mode the picker shows only the year, so the January 1 placeholder never
        // reads as a real birthday.
        b.AddComponentParameter(3, "Label", _birthDateIsYearOnly ? "Annee de naissance (FIDE, mois inconnu)" : "Date de naissance");
        b.AddComponentParameter(4, "DateFormat", _birthDateIsYearOnly ? "yyyy" : "dd/MM/yyyy");
        // Future birth dates cannot be picked.
        b.AddComponentParameter(5, "MaxDate", DateTime.Today);
        b.AddComponentParameter(6, "Variant", Variant.Outlined);
        b.AddComponentParameter(7, "Margin", Margin.Dense);
        b.AddComponentParameter(8, "HelperText", _birthDateIsYearOnly ? "Mois et jour inconnus (donnee FIDE)" : null);
        b.AddComponentParameter(9, "Clearable", true);
        b.CloseComponent();
    }

    private static void AddItem(RenderTreeBuilder b, int sequence, RenderFragment content, int? sm = 6, int? md = 4)
    {
        // OpenRegion gives each grid item its own sequence-number space, so the inner numbers 0 to
        // 4 can repeat across every item without confusing Blazor's diff. Only the outer sequence
        // passed in by the caller has to be unique within the grid.
        b.OpenRegion(sequence);
        b.OpenComponent<MudItem>(0);
        b.AddComponentParameter(1, "xs", 12);
        // A null breakpoint is simply not set, so the item keeps xs=12 and spans the full row.
        // Section headers rely on this.
        if (sm.HasValue) b.AddComponentParameter(2, "sm", sm.Value);
        if (md.HasValue) b.AddComponentParameter(3, "md", md.Value);
        b.AddAttribute(4, "ChildContent", content);
        b.CloseComponent();
        b.CloseRegion();
    }

    private static RenderFragment SectionHeader(string title, string marginClass, string? hint) => b =>
    {
        b.OpenComponent<MudText>(0);
        b.AddComponentParameter(1, "Typo", Typo.subtitle2);
        b.AddComponentParameter(2, "Color", Color.Primary);
        b.AddComponentParameter(3, "Class", marginClass);
        b.AddAttribute(4, "ChildContent", (RenderFragment)(c => c.AddContent(0, title)));
        b.CloseComponent();

        b.OpenComponent<MudDivider>(5);
        b.AddComponentParameter(6, "Class", "mb-1");
        b.CloseComponent();

        if (hint is not null)
        {
            b.OpenComponent<MudText>(7);
            b.AddComponentParameter(8, "Typo", Typo.caption);
            b.AddComponentParameter(9, "Class", "mud-text-secondary");
            b.AddAttribute(10, "ChildContent", (RenderFragment)(c => c.AddContent(0, hint)));
            b.CloseComponent();
        }
    };

    private RenderFragment TextField(string label, string? value, Action<string> setter,
        int? maxLength = null, string? requiredError = null) => b =>
    {
        b.OpenComponent<MudTextField<string>>(0);
        b.AddComponentParameter(1, "Label", label);
        // Required here only marks the field in the UI. Save checks both names again itself.
        if (requiredError is not null)
        {
            b.AddComponentParameter(2, "Required", true);
            b.AddComponentParameter(3, "RequiredError", requiredError);
        }
        if (maxLength.HasValue) b.AddComponentParameter(4, "MaxLength", maxLength.Value);
        b.AddComponentParameter(5, "Variant", Variant.Outlined);
        b.AddComponentParameter(6, "Margin", Margin.Dense);
        b.AddComponentParameter(7, "Value", value);
        // Binding the callback to this makes the component re-render after each keystroke-driven
        // change.
        b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<string>(this, setter));
        b.CloseComponent();
    };

    private RenderFragment NumericField(string label, string helperText, int? value, Action<int?> setter) => b =>
    {
        b.OpenComponent<MudNumericField<int?>>(0);
        b.AddComponentParameter(1, "Label", label);
        b.AddComponentParameter(2, "HelperText", helperText);
        // 0 is allowed in the field, but Save stores it as null, meaning unrated. 3000 is the
        // upper bound the field accepts.
        b.AddComponentParameter(3, "Min", 0);
        b.AddComponentParameter(4, "Max", 3000);
        b.AddComponentParameter(5, "Variant", Variant.Outlined);
        b.AddComponentParameter(6, "Margin", Margin.Dense);
        b.AddComponentParameter(7, "Value", value);
        b.AddComponentParameter(8, "ValueChanged", EventCallback.Factory.Create<int?>(this, setter));
        b.CloseComponent();
    };

    private RenderFragment SelectField<T>(string label, T value, Action<T> setter, bool clearable,
        params (T Value, string Text)[] options) => b =>
    {
        b.OpenComponent<MudSelect<T>>(0);
        b.AddComponentParameter(1, "Label", label);
        // Only a clearable select can hand back the type's default value. The licence type uses
        // this to go back to null.
        if (clearable) b.AddComponentParameter(2, "Clearable", true);
        b.AddComponentParameter(3, "Variant", Variant.Outlined);
        b.AddComponentParameter(4, "Margin", Margin.Dense);
        b.AddComponentParameter(5, "Value", value);
        b.AddComponentParameter(6, "ValueChanged", EventCallback.Factory.Create<T>(this, setter));
        b.AddAttribute(7, "ChildContent", (RenderFragment)(items =>
        {
            // Items reuse the same sequence numbers on each pass of the loop. The option list is
            // fixed for each call, so the diff stays stable.
            foreach (var (optionValue, text) in options)
            {
                items.OpenComponent<MudSelectItem<T>>(0);
                items.AddComponentParameter(1, "Value", optionValue);
                items.AddAttribute(2, "ChildContent", (RenderFragment)(c => c.AddContent(0, text)));
                items.CloseComponent();
            }
        }));
        b.CloseComponent();
    };

    /// <summary>
    /// Order matters here. ExistingPlayer fills every field first, then InitialSearchData
    /// overwrites only the fields it carries non-empty or positive values for. Names are the
    /// exception: they are always replaced.
    /// </summary>
    protected override void OnInitialized()
    {
        if (ExistingPlayer is not null)
        {
            _lastName            = ExistingPlayer.LastName;
            _firstName           = ExistingPlayer.FirstName;
            _eloStandard         = ExistingPlayer.EloStandard;
            _eloRapid            = ExistingPlayer.EloRapid;
            _eloBlitz            = ExistingPlayer.EloBlitz;
            _nationalRating      = ExistingPlayer.NationalRating;
            _nationalRatingRapid = ExistingPlayer.NationalRatingRapid;
            _nationalRatingBlitz = ExistingPlayer.NationalRatingBlitz;
            _fideTitle           = ExistingPlayer.FideTitle;
            _gender              = ExistingPlayer.Gender;
            _federation          = ExistingPlayer.Federation;
            _club                = ExistingPlayer.Club;
            _fideId              = ExistingPlayer.FideId;
            _nationalId          = ExistingPlayer.NationalId;
            // The DateOnly is turned into midnight of that day because the picker works with
            // DateTime.
            _birthDate           = ExistingPlayer.BirthDate?.ToDateTime(TimeOnly.MinValue);
            _birthDateIsYearOnly = ExistingPlayer.BirthDateIsYearOnly;
            _licenceType         = ExistingPlayer.LicenceType;
            _ageCategory         = ExistingPlayer.AgeCategory;
        }

        if (InitialSearchData is not null)
            ApplyUnifiedData(InitialSearchData);
    }

    // ---- Recherche unifiée ----

    private async Task OpenPlayerSearch()
    {
        var options = new DialogOptions { MaxWidth = MaxWidth.ExtraExtraLarge, FullWidth = true, CloseButton = true, CloseOnEscapeKey = true };
        var dlg     = await DialogService.ShowAsync<PlayerSearchDialog>("Recherche joueur", options);
        var result  = await dlg.Result;

        // The search dialog returns one of two shapes. A single DTO only fills this form and
        // nothing is saved yet. A list is a club import that writes directly to the database and
        // then closes this dialog. A null result or a cancel does nothing.
        if (result?.Canceled == false && result.Data is UnifiedPlayerDto u)
        {
            ApplyUnifiedData(u);
            // The combined source is shown with spaces; any other source text is shown as it is.
            var src = u.Source == "FFE+FIDE" ? "FFE + FIDE" : u.Source;
            Snackbar.Add($"{Player.FormatName(u.LastName, u.FirstName)} importe depuis {src}.", Severity.Success);
        }
        else if (result?.Canceled == false && result.Data is List<UnifiedPlayerDto> club)
            await ImportClubPlayers(club);
    }

    /// <summary>Import de club : les joueurs choisis sont ajoutes a la base (sans inscription), comme dans AddPlayerDialog.</summary>
    private async Task ImportClubPlayers(List<UnifiedPlayerDto> dtos)
    {
        // Duplicates are counted and skipped. A failed insert is reported on its own and counted
        // in neither total. Example: 5 players with 2 already present and 1 failing gives "2
        // joueur(s) ajoute(s) a la base, 2 deja present(s)".
        int imported = 0, alreadyHere = 0;
        foreach (var dto in dtos)
        {
            // No excludePlayerId is passed because none of these players exist yet.
            if (await PlayerRepo.FindDuplicateAsync(dto.FideId, dto.FfeId) is not null)
            {
                alreadyHere++;
                continue;
            }
            var player = Helpers.UnifiedPlayerMapper.ToPlayer(dto);
            try
            {
                await PlayerRepo.AddAsync(player);
                imported++;
            }
            catch (Exception ex)
            {
                Snackbar.Add($"Erreur import {player.FullName} : {ex.Message}", Severity.Error);
            }
        }
        Snackbar.Add($"{imported} joueur(s) ajoute(s) a la base, {alreadyHere} deja present(s).", Severity.Success);
        // This closes with Ok(true) even when nothing was imported, so the caller can reload its
        // list whatever the outcome.
        MudDialog.Close(DialogResult.Ok(true));
    }

    private void ApplyUnifiedData(UnifiedPlayerDto dto)
    {
        _lastName  = dto.LastName;
        _firstName = dto.FirstName;

        // Jamais d'ELO nul ou zéro : un joueur non classé doit rester non
        // classé (champs vides), pas recevoir un 0 artificiel.
        if (dto.EloStandard is > 0) _eloStandard    = dto.EloStandard;
        if (dto.EloRapid    is > 0) _eloRapid       = dto.EloRapid;
        if (dto.NationalRating is > 0) _nationalRating = dto.NationalRating;

        // The federation is stored uppercase, as on save.
        if (!string.IsNullOrWhiteSpace(dto.Federation)) _federation = dto.Federation.ToUpper();
        // Any title that is non-empty but unrecognised becomes FideTitle.None and overwrites a
        // title already chosen in the form.
        if (!string.IsNullOrWhiteSpace(dto.Title))      _fideTitle  = ParseFideTitle(dto.Title);
        if (!string.IsNullOrWhiteSpace(dto.FideId))     _fideId     = dto.FideId;
        if (!string.IsNullOrWhiteSpace(dto.FfeId))      _nationalId = dto.FfeId;

        // Genre
        if (dto.Gender == "F") _gender = Gender.Female;
        else if (dto.Gender == "M") _gender = Gender.Male;

        // Date de naissance : l'import FIDE ne fournit que l'ANNEE. On initialise
        // au 1er janvier de cette annee afin que le calcul de l'age (par annee)
        // et les categories d'age restent corrects sans demander le mois/jour.
        if (dto.BirthYear is > 1900)
        {
            _birthDate = new DateTime(dto.BirthYear!.Value, 1, 1);
            _birthDateIsYearOnly = true;
        }

        if (!string.IsNullOrWhiteSpace(dto.Club))        _club         = dto.Club;
        if (!string.IsNullOrWhiteSpace(dto.LicenceType)) _licenceType  = dto.LicenceType;
        if (!string.IsNullOrWhiteSpace(dto.AgeCategory)) _ageCategory  = dto.AgeCategory;

        // The call can come after an awaited dialog, so the form is asked to refresh explicitly.
        StateHasChanged();
    }

    /// <summary>
    /// Matching ignores case, so "wfm" gives WFM. Anything not listed, including "WH" or "AGM",
    /// gives None.
    /// </summary>
    private static FideTitle ParseFideTitle(string title) => title.ToUpperInvariant() switch
    {
        "GM"  => FideTitle.GM,  "WGM" => FideTitle.WGM,
        "IM"  => FideTitle.IM,  "WIM" => FideTitle.WIM,
        "FM"  => FideTitle.FM,  "WFM" => FideTitle.WFM,
        "CM"  => FideTitle.CM,  "WCM" => FideTitle.WCM,
        _     => FideTitle.None,
    };

    private void Cancel() => MudDialog.Cancel();

    private async Task Save()
    {
        // This is the only hard validation. Everything else is optional and normalised to null
        // below.
        if (string.IsNullOrWhiteSpace(_lastName) || string.IsNullOrWhiteSpace(_firstName))
        {
            Snackbar.Add("Le nom et le prenom sont obligatoires.", Severity.Warning);
            return;
        }

        // En CREATION : si aucun identifiant (FIDE ni federal), prevenir
        // l'utilisateur que ce joueur risque de devenir un doublon dans le cloud
        // public.
        if (!IsEdit && string.IsNullOrWhiteSpace(_fideId) && string.IsNullOrWhiteSpace(_nationalId))
        {
            var confirmMessage =
                "Ce joueur n'a aucun identifiant FIDE ni identifiant federal.\n\n" +
                "Consequences possibles :\n" +
                "  • Risque de doublon dans le cloud public si ce joueur existe deja sur une autre installation.\n" +
                "  • Pas d'enrichissement automatique (Elo, titre, club) depuis FIDE/FFE.\n\n" +
                "Recommande : utiliser le bouton 'Rechercher' (FFE + FIDE) pour importer ses donnees officielles.\n\n" +
                "Continuer l'enregistrement sans identifiant ?";

            var confirmed = await DialogService.ShowMessageBoxAsync(
                "Saisie manuelle sans identifiant",
                confirmMessage,
                yesText: "Continuer quand meme",
                cancelText: "Annuler et rechercher");

            // A dismissed box returns null, which cancels the save just as "Annuler et rechercher"
            // does.
            if (confirmed != true) return;
        }

        // Normaliser les IDs vides en null pour que la verification de doublon
        // ne soit pas faussee (chaine vide vs null apres nettoyage de l'UI).
        var cleanFideId     = string.IsNullOrWhiteSpace(_fideId)     ? null : _fideId.Trim();
        var cleanNationalId = string.IsNullOrWhiteSpace(_nationalId) ? null : _nationalId.Trim();

        // Verification applicative anti-doublon avant toute ecriture. Le filet
        // de securite final reste l'index unique SQLite (cf. Player.ConfigureIndexes).
        var duplicate = await PlayerRepo.FindDuplicateAsync(
            cleanFideId, cleanNationalId,
            excludePlayerId: IsEdit ? ExistingPlayer!.Id : (Guid?)null);
        if (duplicate is not null)
        {
            // When the FIDE ID matches it is named; otherwise the match must have come from the
            // federal ID.
            var conflict = !string.IsNullOrWhiteSpace(cleanFideId) && duplicate.FideId == cleanFideId
                ? $"ID FIDE {cleanFideId}"
                : $"ID federal {cleanNationalId}";
            Snackbar.Add(
                $"Un joueur avec le meme {conflict} existe deja : {duplicate.FullName}. " +
                "Modifiez sa fiche au lieu de recreer un doublon.",
                Severity.Error);
            return;
        }

        // The flag disables the save button and shows the spinner. It is raised only after
        // validation, confirmation and the duplicate check, around the database write.
        _saving = true;
        try
        {
            if (IsEdit)
            {
                ExistingPlayer!.LastName                = _lastName.Trim();
                ExistingPlayer.FirstName               = _firstName.Trim();
                // Null si absent ou non classé (0) — jamais de 0 artificiel.
                ExistingPlayer.EloStandard             = _eloStandard is > 0 ? _eloStandard : null;
                ExistingPlayer.EloRapid                = _eloRapid    is > 0 ? _eloRapid    : null;
                ExistingPlayer.EloBlitz                = _eloBlitz    is > 0 ? _eloBlitz    : null;
                ExistingPlayer.NationalRating          = _nationalRating      is > 0 ? _nationalRating      : null;
                ExistingPlayer.NationalRatingRapid     = _nationalRatingRapid is > 0 ? _nationalRatingRapid : null;
                ExistingPlayer.NationalRatingBlitz     = _nationalRatingBlitz is > 0 ? _nationalRatingBlitz : null;
                ExistingPlayer.FideTitle               = _fideTitle;
                ExistingPlayer.Gender                  = _gender;
                // Whitespace-only text becomes null rather than an empty string.
                ExistingPlayer.Federation              = string.IsNullOrWhiteSpace(_federation) ? null : _federation.Trim().ToUpper();
                ExistingPlayer.Club                    = string.IsNullOrWhiteSpace(_club)       ? null : _club.Trim();
                ExistingPlayer.FideId                  = cleanFideId;
                ExistingPlayer.NationalId              = cleanNationalId;
                ExistingPlayer.BirthDate               = _birthDate.HasValue ? DateOnly.FromDateTime(_birthDate.Value) : null;
                // The year-only flag is only stored when a date exists, so a cleared date can
                // never keep a stale flag.
                ExistingPlayer.BirthDateIsYearOnly     = _birthDate.HasValue && _birthDateIsYearOnly;
                ExistingPlayer.LicenceType             = string.IsNullOrWhiteSpace(_licenceType) ? null : _licenceType.Trim();
                ExistingPlayer.AgeCategory             = string.IsNullOrWhiteSpace(_ageCategory) ? null : _ageCategory.Trim();

                await PlayerRepo.UpdateAsync(ExistingPlayer);

                // Propagation des nouveaux ELO vers les tournois non encore
                // commences dans lesquels le joueur est deja inscrit. Sans cet
                // appel, l'ELO capture a l'inscription reste fige et fausse
                // tous les appariements suivants.
                var refreshedRegistrations = await PlayerRepo.RefreshUnpairedRegistrationsEloAsync(ExistingPlayer.Id);
                Snackbar.Add(refreshedRegistrations > 0
                    ? $"Joueur modifie. Elo mis a jour dans {refreshedRegistrations} tournoi(s) non commence(s)."
                    : "Joueur modifie.",
                    Severity.Success);
            }
            else
            {
                // Keep this normalisation identical to the edit branch: trim text, uppercase
                // federation, store non-positive ratings as null, and use the already cleaned IDs.
                var player = new Player
                {
                    LastName             = _lastName.Trim(),
                    FirstName            = _firstName.Trim(),
                    // Null si absent ou non classé (0) — jamais de 0 artificiel.
                    EloStandard          = _eloStandard is > 0 ? _eloStandard : null,
                    EloRapid             = _eloRapid    is > 0 ? _eloRapid    : null,
                    EloBlitz             = _eloBlitz    is > 0 ? _eloBlitz    : null,
                    NationalRating       = _nationalRating      is > 0 ? _nationalRating      : null,
                    NationalRatingRapid  = _nationalRatingRapid is > 0 ? _nationalRatingRapid : null,
                    NationalRatingBlitz  = _nationalRatingBlitz is > 0 ? _nationalRatingBlitz : null,
                    FideTitle            = _fideTitle,
                    Gender               = _gender,
                    Federation           = string.IsNullOrWhiteSpace(_federation) ? null : _federation.Trim().ToUpper(),
                    Club                 = string.IsNullOrWhiteSpace(_club)       ? null : _club.Trim(),
                    FideId               = cleanFideId,
                    NationalId           = cleanNationalId,
                    BirthDate            = _birthDate.HasValue ? DateOnly.FromDateTime(_birthDate.Value) : null,
                    BirthDateIsYearOnly  = _birthDate.HasValue && _birthDateIsYearOnly,
                    LicenceType          = string.IsNullOrWhiteSpace(_licenceType) ? null : _licenceType.Trim(),
                    AgeCategory          = string.IsNullOrWhiteSpace(_ageCategory) ? null : _ageCategory.Trim(),
                };

                await PlayerRepo.AddAsync(player);
                Snackbar.Add($"{player.FullName} ajoute.", Severity.Success);
            }
        }
        catch (Microsoft.EntityFrameworkCore.DbUpdateException ex)
            when (ex.InnerException is Microsoft.Data.Sqlite.SqliteException sqliteEx
                  && sqliteEx.SqliteErrorCode == 19) // SQLITE_CONSTRAINT
            // Race condition : un autre poste a insere un joueur avec le meme
            // FIDE/National ID entre le check applicatif et l'ecriture. On
            // remonte l'erreur de l'index unique en message utilisateur clair.
        {
            Snackbar.Add(
                "Conflit de donnees : un autre joueur utilise deja cet identifiant FIDE ou federal.",
                Severity.Error);
            _saving = false;
            return;
        }

        // Ok(true) tells the opener that a player was created or changed.
        _saving = false;
        MudDialog.Close(DialogResult.Ok(true));
    }
}
