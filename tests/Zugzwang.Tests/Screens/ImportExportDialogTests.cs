/*
 * bUnit tests that open the import, export and print dialogs through ScreenTestContext and check
 * what they return or write. Each test builds its own context and seeds data through ctx.Db. It
 * then shows a dialog or renders the tournament page and sets MudBlazor inputs by calling their
 * ValueChanged callbacks or changing the underlying input. Finally it awaits dialog.Result or
 * reads the exported file. The helpers retry for up to ten seconds, because uploads, page loads
 * and exports finish after the call that starts them.
 */
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.DependencyInjection;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Enums;
using Zugzwang.Infrastructure.Services;
using Zugzwang.SharedUI.Components;
using Zugzwang.SharedUI.Enums;
using Zugzwang.SharedUI.Pages;
using Zugzwang.Tests.ImportExport;

namespace Zugzwang.Tests.Screens;

/// <summary>
/// Boîtes d'import / export et d'impression, montrées par le service de dialogue sur les vrais services
/// (base SQLite temporaire) : ce qu'elles écrivent en base ou renvoient, et leur refus d'une entrée vide ou illisible.
/// </summary>
public class ImportExportDialogTests
{
    /// <summary>
    /// Upper bound for every WaitForState and WaitForAssertion in this class.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static void Upload(IRenderedComponent<IComponent> provider, string name, string text)
    {
        // Waits until exactly one InputFile is rendered, so the upload reaches the current input
        // after any rerender; the second upload in a test uses the same input.
        provider.WaitForState(() => provider.FindComponents<InputFile>().Count == 1, Wait);
        provider.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText(text, name));
    }

    /// <summary>
    /// Looks for the text anywhere in the .mud-dialog element and retries until it is there.
    /// </summary>
    private static void Shows(IRenderedComponent<IComponent> provider, string text) =>
        provider.WaitForAssertion(() => Assert.Contains(text, provider.Find(".mud-dialog").TextContent), Wait);

    /// <summary>
    /// Single throws if no button, or more than one, has this exact trimmed label.
    /// </summary>
    private static void Click(IRenderedComponent<IComponent> provider, string label) =>
        provider.FindAll("button").Single(b => b.TextContent.Trim() == label).Click();

    [Fact]
    public async Task Trf_import_dialog_previews_the_file_then_creates_the_tournament_and_refuses_an_unreadable_file()
    {
        await using var ctx = new ScreenTestContext();
        // A tournament is built and exported to TRF, so the import reads a file written by the
        // exporter.
        var source = await TrfTests.SmallTournamentAsync(ctx.Db);
        var trf = Path.GetTempFileName();
        await new TrfExportService(ctx.Db.Tournaments).ExportAsync(source.Id, "Lyon", "ARBITRE Anne", trf);
        var (provider, dialog) = await ctx.ShowDialogAsync<TrfImportDialog>();

        // A TRF file with no 001 player line is rejected: an error is shown and no Importer button
        // is offered.
        Upload(provider, "faux.trf", "012 Sans joueurs\n");
        Shows(provider, "Fichier illisible : Aucune ligne joueur (001)");
        Assert.DoesNotContain(provider.FindAll("button"), b => b.TextContent.Trim() == "Importer");

        Upload(provider, "open.trf", await System.IO.File.ReadAllTextAsync(trf));
        Shows(provider, "Open d'été");
        // The preview counts the five players as already in the database; the assertion at the end
        // shows they are reused.
        Shows(provider, "5 deja dans votre base");
        // Calling ValueChanged inside InvokeAsync runs it on the renderer's dispatcher.
        await provider.InvokeAsync(() => provider.FindComponent<MudSelect<TournamentType>>().Instance.ValueChanged.InvokeAsync(TournamentType.Blitz));
        Click(provider, "Importer");

        var result = await dialog.Result;
        // The dialog's result data is the new tournament's Guid.
        var copy = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(Assert.IsType<Guid>(result!.Data)))!;
        // City comes from the exported file, the type from the choice made above, and the creator
        // from the test context's user.
        Assert.Equal(("Open d'été", "Lyon", TournamentType.Blitz, 5, 3, "admin-test"),
            (copy.Name, copy.City, copy.TournamentType, copy.Registrations.Count, copy.Rounds.Count, copy.CreatedByUserId));
        Assert.Equal(5, (await ctx.Db.Players.GetAllAsync()).Count); // joueurs repris, pas recréés
    }

    [Fact]
    public async Task Csv_import_dialog_registers_the_players_of_the_file_and_refuses_a_file_without_players()
    {
        await using var ctx = new ScreenTestContext();
        var tournament = await ctx.Db.CreateTournamentAsync(1);
        var (provider, dialog) = await ctx.ShowDialogAsync<TournamentCsvImportDialog>(
            new DialogParameters<TournamentCsvImportDialog> { { x => x.TournamentId, tournament.Id } });

        // A file with only the header line counts as empty.
        Upload(provider, "vide.csv", TournamentCsvExportService.Header + "\r\n");
        Shows(provider, "Fichier illisible : Fichier vide");

        // Of four data rows, the last has no name and is counted invalid. The first is already
        // registered in the one-player tournament, so 2 players are offered and 3 registrations
        // result.
        var csv = string.Join("\r\n", TournamentCsvExportService.Header, "JOUEUR01 Test,1,2180,,,0,0,false",
            "NOUVEAU Paul,2,1500,,,0,0,false", "NOUVELLE Zoé,3,1400,,,0,0,false", ",4,1300,,,0,0,false");
        Upload(provider, "joueurs.csv", csv);
        Shows(provider, "Inscrire 2 joueur(s)");
        Shows(provider, "1 ligne(s) invalide(s)");
        Click(provider, "Inscrire 2 joueur(s)");

        // The result data is the number of newly registered players.
        Assert.Equal(2, (await dialog.Result)!.Data);
        var registered = (await ctx.Db.Tournaments.GetByIdWithAllDataAsync(tournament.Id))!.Registrations;
        Assert.Equal(["JOUEUR01 Test", "NOUVEAU Paul", "NOUVELLE Zoé"], registered.OrderBy(r => r.PairingNumber).Select(r => r.Player.FullName));
    }

    [Fact]
    public async Task Trf_export_dialog_requires_city_and_arbiter_and_the_page_writes_the_file_with_them()
    {
        await using var ctx = new ScreenTestContext();
        var tournament = await TrfTests.SmallTournamentAsync(ctx.Db);
        var (provider, dialog) = await ctx.ShowDialogAsync<TrfExportDialog>(
            new DialogParameters<TrfExportDialog> { { x => x.Tournament, tournament } });
        // A function rather than a value, so each call finds the button in the latest render.
        var export = () => provider.FindAll("button").Single(b => b.TextContent.Trim() == "Exporter");

        Assert.True(export().HasAttribute("disabled")); // ni ville ni arbitre
        var fields = provider.FindComponents<MudTextField<string>>();
        // Padded on purpose; the returned tuple holds the trimmed city.
        await provider.InvokeAsync(() => fields[0].Instance.ValueChanged.InvokeAsync("  Lyon "));
        // City alone still leaves Exporter disabled.
        Assert.True(export().HasAttribute("disabled"));
        await provider.InvokeAsync(() => fields[1].Instance.ValueChanged.InvokeAsync("ARBITRE Anne"));
        export().Click();

        // The dialog returns a (city, arbiter) tuple, which the test then passes to
        // ITrfExportService.
        var header = Assert.IsType<ValueTuple<string, string>>((await dialog.Result)!.Data);
        Assert.Equal(("Lyon", "ARBITRE Anne"), header);
        var path = Path.GetTempFileName();
        await ctx.Services.GetRequiredService<ITrfExportService>().ExportAsync(tournament.Id, header.Item1, header.Item2, path);
        var lines = await System.IO.File.ReadAllLinesAsync(path);
        Assert.Contains("022 Lyon", lines);
        Assert.Contains("102 ARBITRE Anne", lines);
    }

    /// <summary>Page du tournoi rendue, le dossier d'export pointant vers un dossier temporaire qui n'existe pas encore.</summary>
    private static async Task<(IRenderedComponent<IComponent> Host, IRenderedComponent<Tournoi> Page, string Folder)> TournamentPageAsync(ScreenTestContext ctx)
    {
        var tournament = await TrfTests.SmallTournamentAsync(ctx.Db);
        // A random parent makes the folder new for each test; it is not created here, so the
        // export has to create it.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Zugzwang");
        ctx.Services.GetRequiredService<IExportService>().ExportFolder = folder;
        // The providers host is rendered separately from the page; messages such as the CSV export
        // notice appear in its markup.
        var host = ctx.RenderProviders();
        var page = ctx.Render<Tournoi>(p => p.Add(x => x.Id, tournament.Id));
        // Waits until the page has loaded the tournament and shows its name in the h4.
        page.WaitForAssertion(() => Assert.Equal("Open d'été", page.Find("h4").TextContent.Trim()), Wait);
        return (host, page, folder);
    }

    [Fact]
    public async Task The_standings_tab_prints_a_pdf_with_the_players_names()
    {
        await using var ctx = new ScreenTestContext();
        var (_, page, folder) = await TournamentPageAsync(ctx);
        page.FindAll(".mud-tab").First(t => t.TextContent.Trim() == "Classement").Click();
        // The click is retried until the Imprimer button exists in the tab.
        page.WaitForAssertion(() => Click(page, "Imprimer"), Wait);

        // Exactly one PDF must be in the folder; names are searched in parentheses, as string
        // literals appear in PDF page text.
        var text = PdfTests.PageText(File.ReadAllBytes(Assert.Single(Directory.GetFiles(folder, "*.pdf"))));
        Assert.All(["DUPONT Jean", "MARTIN Léa", "DURAND Paul", "LEROY Zoé", "FAURE Marc"], name => Assert.Contains($"({name})", text));
    }

    [Fact]
    public async Task The_players_csv_is_exported_into_an_export_folder_not_yet_created()
    {
        await using var ctx = new ScreenTestContext();
        var (host, page, folder) = await TournamentPageAsync(ctx);
        Click(page, "Exporter en CSV");

        // The file is named after the tournament, with .csv added.
        var path = Path.Combine(folder, "Open d'été.csv");
        host.WaitForAssertion(() => Assert.Contains($"Liste des joueurs exportée : {path}", host.Markup), Wait);
        // The first line must be the exporter's header.
        Assert.Equal(TournamentCsvExportService.Header, File.ReadLines(path).First());
    }

    [Fact]
    public async Task Print_pairings_dialog_returns_the_chosen_order()
    {
        await using var ctx = new ScreenTestContext();
        var (provider, dialog) = await ctx.ShowDialogAsync<PrintPairingsDialog>();
        // Chooses Alpha through the radio group's ValueChanged.
        await provider.InvokeAsync(() => provider.FindComponent<MudRadioGroup<PairingSortMode>>().Instance.ValueChanged.InvokeAsync(PairingSortMode.Alpha));
        Click(provider, "Imprimer");
        Assert.Equal(PairingSortMode.Alpha, (await dialog.Result)!.Data);
    }

    [Fact]
    public async Task Name_tent_dialog_returns_the_size_kept_within_its_bounds()
    {
        await using var ctx = new ScreenTestContext();
        var (provider, dialog) = await ctx.ShowDialogAsync<NameTentDialog>();
        // In render order, field 0 is the width and field 1 the height.
        var (width, height) = (provider.FindComponents<MudNumericField<float>>()[0], provider.FindComponents<MudNumericField<float>>()[1]);
        width.Find("input").Change("50"); // au-delà du maximum de 20 cm
        height.Find("input").Change("1"); // sous le minimum de 2 cm
        Click(provider, "Imprimer");
        // Out-of-range entries are clamped to the limits, and the result is the (width, height)
        // pair.
        Assert.Equal((20f, 2f), (await dialog.Result)!.Data);
    }
}
