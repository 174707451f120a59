/*
 * Blazor component that edits a list of custom age categories and the age calculation mode, with
 * its MudBlazor markup built by hand in BuildRenderTree. Categories and CalculationMode are
 * two-way bound through their Changed callbacks. Adding or removing a category changes the list
 * instance the parent passed in, then invokes CategoriesChanged with that same instance. Edits to
 * a row's code, label or bounds are written straight into the category object and raise no
 * callback. The panel shows a mode select, then either an info alert or a table of rows, then an
 * add button and help text.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Domain.Entities;
using Zugzwang.Domain.Enums;

namespace Zugzwang.SharedUI.Components;

public class CustomAgeCategoriesEditor : ComponentBase
{
    /// <summary>
    /// The component changes this list in place, so additions and removals appear in the parent's
    /// own list even before CategoriesChanged reaches it.
    /// </summary>
    [Parameter] public List<CustomAgeCategory> Categories { get; set; } = new();
    /// <summary>
    /// Raised only by AddCategory and RemoveCategory; cell edits change the category objects
    /// without going through this callback.
    /// </summary>
    [Parameter] public EventCallback<List<CustomAgeCategory>> CategoriesChanged { get; set; }

    [Parameter] public AgeCalculationMode CalculationMode { get; set; }
    [Parameter] public EventCallback<AgeCalculationMode> CalculationModeChanged { get; set; }
    /// <summary>
    /// Stores the value locally before notifying, so the next render of this component shows the
    /// new selection even if the parent does not pass it back.
    /// </summary>
    private async Task OnCalculationModeChanged(AgeCalculationMode value)
    {
        CalculationMode = value;
        await CalculationModeChanged.InvokeAsync(value);
    }

    /// <summary>
    /// The default code comes from the list size: with two categories it builds "Cat3". The new row
    /// has an empty label and bounds 0 to 120, the same limits the age fields enforce. It is
    /// appended at the end, so it ranks last in the first-match order described in the help text.
    /// </summary>
    private async Task AddCategory()
    {
        var nextIdx = Categories.Count + 1;
        Categories.Add(new CustomAgeCategory($"Cat{nextIdx}", "", 0, 120));
        await CategoriesChanged.InvokeAsync(Categories);
    }

    /// <summary>
    /// List.Remove drops only the first item that Equals cat; if nothing matches, the list is
    /// unchanged but the parent is still notified.
    /// </summary>
    private async Task RemoveCategory(CustomAgeCategory cat)
    {
        Categories.Remove(cat);
        await CategoriesChanged.InvokeAsync(Categories);
    }

    /// <summary>
    /// Every sequence number is a fixed literal tied to its place in the source, which lets the
    /// renderer's diff match frames between renders. Each OpenComponent must be paired with a
    /// CloseComponent at the same nesting level.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 0);
        builder.AddComponentParameter(2, "Class", "pa-3");
        builder.AddComponentParameter(3, "Style", "border:1px solid var(--border);border-radius:var(--radius-lg);");
        // This fragment runs when MudPaper renders its content, so it reads Categories and
        // CalculationMode as they are at that moment.
        builder.AddComponentParameter(4, "ChildContent", (RenderFragment)(paper =>
        {
            paper.OpenComponent<MudText>(5);
            paper.AddComponentParameter(6, "Typo", Typo.subtitle2);
            paper.AddComponentParameter(7, "Class", "mb-2");
            paper.AddComponentParameter(8, "ChildContent", (RenderFragment)(title =>
            {
                title.OpenComponent<MudIcon>(9);
                title.AddComponentParameter(10, "Icon", Icons.Material.Filled.Cake);
                title.AddComponentParameter(11, "Size", Size.Small);
                title.AddComponentParameter(12, "Style", "vertical-align:middle;");
                title.AddComponentParameter(13, "Color", Color.Primary);
                title.CloseComponent();
                title.AddContent(14, " Tranches d'age personnalisees");
            }));
            paper.CloseComponent();

            paper.OpenComponent<MudGrid>(16);
            paper.AddComponentParameter(17, "Spacing", 2);
            paper.AddComponentParameter(18, "ChildContent", (RenderFragment)(grid =>
            {
                grid.OpenComponent<MudItem>(19);
                grid.AddComponentParameter(20, "xs", 12);
                grid.AddComponentParameter(21, "sm", 6);
                grid.AddComponentParameter(22, "ChildContent", (RenderFragment)(item =>
                {
                    item.OpenComponent<MudSelect<AgeCalculationMode>>(23);
                    // The select shows the local CalculationMode, which OnCalculationModeChanged
                    // updates before the parent is told.
                    item.AddComponentParameter(24, "Value", CalculationMode);
                    item.AddComponentParameter(25, "ValueChanged",
                        EventCallback.Factory.Create<AgeCalculationMode>(this, OnCalculationModeChanged));
                    item.AddComponentParameter(26, "Label", "Mode de calcul de l'age");
                    item.AddComponentParameter(27, "Margin", Margin.Dense);
                    item.AddComponentParameter(28, "Dense", true);
                    item.AddComponentParameter(29, "Variant", Variant.Outlined);
                    item.AddComponentParameter(30, "ChildContent", (RenderFragment)(select =>
                    {
                        select.OpenComponent<MudSelectItem<AgeCalculationMode>>(31);
                        select.AddComponentParameter(32, "Value", AgeCalculationMode.CalendarYear);
                        select.AddComponentParameter(33, "ChildContent",
                            (RenderFragment)(option => option.AddContent(34, "Annee civile (style FIDE)")));
                        select.CloseComponent();

                        select.OpenComponent<MudSelectItem<AgeCalculationMode>>(36);
                        select.AddComponentParameter(37, "Value", AgeCalculationMode.ExactDate);
                        select.AddComponentParameter(38, "ChildContent",
                            (RenderFragment)(option => option.AddContent(39, "Date exacte au debut du tournoi (style FFE)")));
                        select.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            paper.CloseComponent();

            // The alert and the table use different sequence numbers, so switching between an
            // empty and a non-empty list replaces one subtree with the other instead of patching
            // it.
            if (Categories.Count == 0)
            {
                paper.OpenComponent<MudAlert>(40);
                paper.AddComponentParameter(41, "Severity", Severity.Info);
                paper.AddComponentParameter(42, "Variant", Variant.Outlined);
                paper.AddComponentParameter(43, "Dense", true);
                paper.AddComponentParameter(44, "Class", "mt-3");
                paper.AddComponentParameter(45, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(46, "Aucune categorie definie. Cliquez sur « Ajouter une categorie » pour commencer.")));
                paper.CloseComponent();
            }
            else
            {
                paper.OpenComponent<MudTable<CustomAgeCategory>>(47);
                // The table gets the same list reference and renders one row per item in list
                // order. That order is the matching priority stated in the help text.
                paper.AddComponentParameter(48, "Items", Categories);
                paper.AddComponentParameter(49, "Dense", true);
                paper.AddComponentParameter(50, "Hover", false);
                paper.AddComponentParameter(51, "Striped", false);
                paper.AddComponentParameter(52, "Class", "mt-3");
                paper.AddComponentParameter(53, "HeaderContent", (RenderFragment)(header =>
                {
                    header.OpenComponent<MudTh>(54);
                    header.AddComponentParameter(55, "Style", "width:90px");
                    header.AddComponentParameter(56, "ChildContent", (RenderFragment)(th => th.AddContent(57, "Code")));
                    header.CloseComponent();

                    header.OpenComponent<MudTh>(59);
                    header.AddComponentParameter(60, "ChildContent", (RenderFragment)(th => th.AddContent(61, "Libelle")));
                    header.CloseComponent();

                    header.OpenComponent<MudTh>(63);
                    header.AddComponentParameter(64, "Style", "width:100px;text-align:center");
                    header.AddComponentParameter(65, "ChildContent", (RenderFragment)(th => th.AddContent(66, "Age min")));
                    header.CloseComponent();

                    header.OpenComponent<MudTh>(68);
                    header.AddComponentParameter(69, "Style", "width:100px;text-align:center");
                    header.AddComponentParameter(70, "ChildContent", (RenderFragment)(th => th.AddContent(71, "Age max")));
                    header.CloseComponent();

                    header.OpenComponent<MudTh>(73);
                    header.AddComponentParameter(74, "Style", "width:50px");
                    header.CloseComponent();
                }));
                // context is the category object for the row being rendered. The cell callbacks
                // below assign its properties directly, so each edit goes into the shared object
                // held in Categories.
                paper.AddComponentParameter(75, "RowTemplate", (RenderFragment<CustomAgeCategory>)(context => row =>
                {
                    row.OpenComponent<MudTd>(76);
                    row.AddComponentParameter(77, "ChildContent", (RenderFragment)(td =>
                    {
                        td.OpenComponent<MudTextField<string>>(78);
                        td.AddComponentParameter(79, "Margin", Margin.Dense);
                        td.AddComponentParameter(80, "Variant", Variant.Outlined);
                        // Codes are limited to 10 characters in the field; the label field below
                        // allows 80.
                        td.AddComponentParameter(81, "MaxLength", 10);
                        td.AddComponentParameter(82, "Value", context.Code);
                        td.AddComponentParameter(83, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, value => context.Code = value));
                        td.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(85);
                    row.AddComponentParameter(86, "ChildContent", (RenderFragment)(td =>
                    {
                        td.OpenComponent<MudTextField<string>>(87);
                        td.AddComponentParameter(88, "Margin", Margin.Dense);
                        td.AddComponentParameter(89, "Variant", Variant.Outlined);
                        td.AddComponentParameter(90, "MaxLength", 80);
                        td.AddComponentParameter(91, "Value", context.Label);
                        td.AddComponentParameter(92, "ValueChanged",
                            EventCallback.Factory.Create<string>(this, value => context.Label = value));
                        td.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(94);
                    row.AddComponentParameter(95, "Style", "text-align:center");
                    row.AddComponentParameter(96, "ChildContent", (RenderFragment)(td =>
                    {
                        td.OpenComponent<MudNumericField<int>>(97);
                        // Each bound is limited to 0 to 120 by the numeric field on its own; the
                        // minimum and maximum fields are not compared with each other here.
                        td.AddComponentParameter(98, "Min", 0);
                        td.AddComponentParameter(99, "Max", 120);
                        td.AddComponentParameter(100, "Margin", Margin.Dense);
                        td.AddComponentParameter(101, "Variant", Variant.Outlined);
                        td.AddComponentParameter(102, "Value", context.AgeMin);
                        td.AddComponentParameter(103, "ValueChanged",
                            EventCallback.Factory.Create<int>(this, value => context.AgeMin = value));
                        td.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(105);
                    row.AddComponentParameter(106, "Style", "text-align:center");
                    row.AddComponentParameter(107, "ChildContent", (RenderFragment)(td =>
                    {
                        td.OpenComponent<MudNumericField<int>>(108);
                        td.AddComponentParameter(109, "Min", 0);
                        td.AddComponentParameter(110, "Max", 120);
                        td.AddComponentParameter(111, "Margin", Margin.Dense);
                        td.AddComponentParameter(112, "Variant", Variant.Outlined);
                        td.AddComponentParameter(113, "Value", context.AgeMax);
                        td.AddComponentParameter(114, "ValueChanged",
                            EventCallback.Factory.Create<int>(this, value => context.AgeMax = value));
                        td.CloseComponent();
                    }));
                    row.CloseComponent();

                    row.OpenComponent<MudTd>(116);
                    row.AddComponentParameter(117, "Style", "text-align:center");
                    row.AddComponentParameter(118, "ChildContent", (RenderFragment)(td =>
                    {
                        td.OpenComponent<MudIconButton>(119);
                        td.AddComponentParameter(120, "Icon", Icons.Material.Filled.Delete);
                        td.AddComponentParameter(121, "Size", Size.Small);
                        td.AddComponentParameter(122, "Color", Color.Error);
                        td.AddComponentParameter(123, "OnClick",
                            EventCallback.Factory.Create<MouseEventArgs>(this, () => RemoveCategory(context)));
                        // The delete button is an icon with no text, so this label is what
                        // assistive technology announces.
                        td.AddComponentParameter(124, "aria-label", "Supprimer");
                        td.CloseComponent();
                    }));
                    row.CloseComponent();
                }));
                paper.CloseComponent();
            }

            paper.OpenComponent<MudButton>(125);
            paper.AddComponentParameter(126, "StartIcon", Icons.Material.Filled.Add);
            paper.AddComponentParameter(127, "Variant", Variant.Outlined);
            paper.AddComponentParameter(128, "Color", Color.Primary);
            paper.AddComponentParameter(129, "Size", Size.Small);
            paper.AddComponentParameter(130, "Class", "mt-3");
            paper.AddComponentParameter(131, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, AddCategory));
            paper.AddComponentParameter(132, "ChildContent",
                (RenderFragment)(button => button.AddContent(133, "Ajouter une categorie")));
            paper.CloseComponent();

            paper.OpenComponent<MudText>(135);
            paper.AddComponentParameter(136, "Typo", Typo.caption);
            paper.AddComponentParameter(137, "Color", Color.Secondary);
            paper.AddComponentParameter(138, "Class", "mt-3 d-block");
            // The help text states that bounds are inclusive and that the first matching category
            // in list order wins. This editor keeps that order: additions go to the end, and
            // removals leave the other items in place.
            paper.AddComponentParameter(139, "ChildContent", (RenderFragment)(help =>
                help.AddContent(140,
                    "Code court (ex: U10), libelle long (ex: Moins de 10 ans), bornes inclusives. Le code est utilise " +
                    "pour relier les prix par categorie d'age. Les bornes peuvent se chevaucher : la 1re categorie " +
                    "qui matche est retenue (ordre de la liste).")));
            paper.CloseComponent();
        }));
        builder.CloseComponent();
    }
}
