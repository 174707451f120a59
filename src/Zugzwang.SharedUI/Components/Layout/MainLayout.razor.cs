/*
 * Builds the application shell that wraps every page. MudBlazor's theme, popover, dialog and
 * snackbar providers render first. A two-column grid follows, holding the sidebar and a content
 * column with a top bar above the scrolling main area, where the routed page's Body appears. The
 * theme is built once in the constructor and kept in _theme, so each render hands the same object
 * to the theme provider. The top bar's info button opens AboutDialog through the injected dialog
 * service, which relies on the dialog provider rendered above it; for a signed-in user the bar
 * also shows the user name and a logout button wired to the auth service.
 */
namespace Zugzwang.SharedUI.Components;

using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using MudBlazor;

/// <summary>
/// Application layout. Header bar + left sidebar + content area where pages
/// render their <c>@body</c>. No global footer.
/// </summary>
public class MainLayout : LayoutComponentBase
{
    /// <summary>
    /// Created once per layout instance in the constructor and never reassigned. Only the light
    /// palette is filled in, because the theme provider is always given IsDarkMode false.
    /// </summary>
    private readonly MudTheme _theme;

    /// <summary>
    /// Used only by ShowAbout. The dialogs it opens are displayed by the MudDialogProvider rendered
    /// at the top of this layout.
    /// </summary>
    [Inject]
    private IDialogService DialogService { get; set; } = default!;

    /// <summary>
    /// Used only by the logout button in the authorized part of the top bar.
    /// </summary>
    [Inject]
    private Zugzwang.Application.Interfaces.IAuthService AuthService { get; set; } = default!;

    /// <summary>
    /// The integer passed with each builder call is a sequence number that Blazor uses to match
    /// frames between renders. Each call site keeps its own constant, so when markup is moved, keep
    /// those numbers tied to their call sites rather than renumbering them in order.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        // The four providers come before the shell so that popovers, dialogs and snackbars opened
        // from any page have a host to render into.
        __builder.OpenComponent<MudBlazor.MudThemeProvider>(0);
        __builder.AddComponentParameter(1, "Theme", _theme);
        __builder.AddComponentParameter(2, "IsDarkMode", false);
        __builder.CloseComponent();
        __builder.AddMarkupContent(3, "\r\n");
        __builder.OpenComponent<MudBlazor.MudPopoverProvider>(4);
        __builder.CloseComponent();
        __builder.AddMarkupContent(5, "\r\n");
        __builder.OpenComponent<MudBlazor.MudDialogProvider>(6);
        __builder.CloseComponent();
        __builder.AddMarkupContent(7, "\r\n");
        __builder.OpenComponent<MudBlazor.MudSnackbarProvider>(8);
        __builder.CloseComponent();
        __builder.AddMarkupContent(9, "\r\n\r\n");
        // Root grid with a sidebar column sized by --sidebar-w and a content column taking the
        // rest. It is fixed to the viewport with overflow hidden, so only zg-main scrolls.
        __builder.OpenElement(10, "div");
        __builder.AddAttribute(11, "class", "zg-shell");
        __builder.OpenComponent<AppSidebar>(12);
        __builder.CloseComponent();
        __builder.AddMarkupContent(13, "\r\n\r\n    ");
        __builder.OpenElement(14, "div");
        __builder.AddAttribute(15, "class", "zg-content");
        __builder.OpenElement(16, "header");
        __builder.AddAttribute(17, "class", "zg-topbar");
        // The empty breadcrumb has flex: 1, so it takes the spare width and pushes zg-top-actions
        // to the right edge.
        __builder.AddMarkupContent(18, "<div class=\"zg-breadcrumb\"></div>\r\n            ");
        __builder.OpenElement(19, "div");
        __builder.AddAttribute(20, "class", "zg-top-actions");
        __builder.OpenComponent<MudBlazor.MudIconButton>(21);
        __builder.AddComponentParameter(22, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M11 7h2v2h-2zm0 4h2v6h-2zm1-9C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm0 18c-4.41 0-8-3.59-8-8s3.59-8 8-8 8 3.59 8 8-3.59 8-8 8z\"/>");
        // Bound with this as receiver, so the layout re-renders once ShowAbout's task completes.
        __builder.AddComponentParameter(23, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, ShowAbout));
        __builder.AddComponentParameter(24, "aria-label", "A propos");
        __builder.CloseComponent();
        __builder.AddMarkupContent(25, "\r\n                ");
        // Only an Authorized fragment is given, so an anonymous user sees nothing after the info
        // button: no separator, name or logout.
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(26);
        __builder.AddAttribute(27, "Authorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((Microsoft.AspNetCore.Components.Authorization.AuthenticationState context) => (__builder2) =>
        {
            __builder2.AddMarkupContent(28, "<span class=\"zg-vsep\"></span>\r\n                        ");
            __builder2.OpenElement(29, "span");
            __builder2.AddAttribute(30, "class", "zg-user-pill");
            // Identity can be null and so can Name; either way AddContent gets null and the pill
            // renders empty.
            __builder2.AddContent(31, context.User.Identity?.Name);
            __builder2.CloseElement();
            __builder2.OpenComponent<MudBlazor.MudButton>(40);
            __builder2.AddComponentParameter(41, "Variant", Variant.Text);
            __builder2.AddComponentParameter(42, "Size", Size.Small);
            __builder2.AddComponentParameter(43, "StartIcon", Icons.Material.Filled.Logout);
            // The lambda returns LogoutAsync's task, so the EventCallback awaits it and then
            // re-renders this layout.
            __builder2.AddComponentParameter(44, "OnClick", Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, () => AuthService.LogoutAsync()));
            __builder2.AddAttribute(45, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)(label => label.AddContent(46, "Se déconnecter")));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(32, "\r\n\r\n        ");
        __builder.OpenElement(33, "main");
        __builder.AddAttribute(34, "class", "zg-main");
        // Body is the routed page's content supplied by LayoutComponentBase. It lands in zg-main,
        // the only scrolling region.
        __builder.AddContent(35, Body);
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.CloseElement();
        __builder.AddMarkupContent(36, "\r\n\r\n");
        // Rendered as a sibling after the shell, outside the grid, so it takes no grid cell.
        __builder.OpenComponent<UpdateNotifier>(37);
        __builder.CloseComponent();
        __builder.AddMarkupContent(38, "\r\n\r\n");
        // The styles read custom properties such as --sidebar-w, --topbar-h, --bg and --border,
        // which this block does not define. min-width: 0 on the grid children lets them shrink
        // below their content width, so wide page content scrolls inside zg-main instead of
        // widening the whole page.
        __builder.AddMarkupContent(39, "<style>\r\n    .zg-shell {\r\n        display: grid;\r\n        grid-template-columns: var(--sidebar-w) 1fr;\r\n        height: 100vh;\r\n        width: 100vw;\r\n        background: var(--bg);\r\n        overflow: hidden;\r\n    }\r\n    .zg-content {\r\n        display: grid;\r\n        grid-template-rows: var(--topbar-h) 1fr;\r\n        min-width: 0;\r\n        overflow: hidden;\r\n    }\r\n    .zg-topbar {\r\n        background: var(--surface);\r\n        border-bottom: 1px solid var(--border);\r\n        display: flex;\r\n        align-items: center;\r\n        padding: 0 16px;\r\n        gap: 16px;\r\n        height: var(--topbar-h);\r\n    }\r\n    .zg-breadcrumb {\r\n        display: flex;\r\n        align-items: center;\r\n        gap: 6px;\r\n        color: var(--ink-mute);\r\n        font-size: var(--fs-md);\r\n        flex: 1;\r\n        min-width: 0;\r\n        overflow: hidden;\r\n        white-space: nowrap;\r\n    }\r\n    .zg-top-actions {\r\n        display: flex;\r\n        gap: 4px;\r\n        align-items: center;\r\n    }\r\n    .zg-vsep {\r\n        width: 1px;\r\n        background: var(--border);\r\n        align-self: stretch;\r\n        margin: 8px 4px;\r\n    }\r\n    .zg-user-pill {\r\n        font-size: var(--fs-sm);\r\n        color: var(--ink-2);\r\n        padding: 0 8px;\r\n    }\r\n    .zg-main {\r\n        overflow: auto;\r\n        padding: 20px 24px;\r\n        min-width: 0;\r\n    }\r\n</style>");
    }

    /// <summary>
    /// Passes no title and discards the dialog reference that ShowAsync yields, so nothing here
    /// waits for the dialog to close. ExtraSmall with FullWidth makes the dialog fill the available
    /// width up to that small cap. The close button and the Escape key are both ways to dismiss it.
    /// </summary>
    private Task ShowAbout() =>
        DialogService.ShowAsync<AboutDialog>(title: null, options: new DialogOptions
        {
            MaxWidth = MaxWidth.ExtraSmall,
            FullWidth = true,
            CloseButton = true,
            CloseOnEscapeKey = true
        });

    /// <summary>
    /// Builds the theme before any render, so the first BuildRenderTree already has a non-null
    /// _theme to pass.
    /// </summary>
    public MainLayout()
    {
        // Theme properties left unset keep MudBlazor's defaults. Each FontFamily array is a
        // fallback list tried in order: if IBM Plex Sans is unavailable the browser tries
        // ui-sans-serif, then system-ui, and so on down to sans-serif. Button TextTransform none
        // keeps labels such as "Se déconnecter" in the case they are written in.
        _theme = new MudTheme
        {
            PaletteLight = new PaletteLight
            {
                Primary = "#1f4d3a",
                PrimaryDarken = "#0f3325",
                PrimaryLighten = "#3d8a66",
                Secondary = "#b08542",
                Tertiary = "#34618a",
                AppbarBackground = "#ffffff",
                AppbarText = "#1a1f24",
                Background = "#eef0f2",
                Surface = "#ffffff",
                DrawerBackground = "#ffffff",
                DrawerText = "#3a434d",
                DrawerIcon = "#6b7480",
                TextPrimary = "#1a1f24",
                TextSecondary = "#6b7480",
                TextDisabled = "#9aa3ad",
                LinesDefault = "#d6dae0",
                LinesInputs = "#b8bec6",
                TableLines = "#e4e7eb",
                TableStriped = "#f7f8f9",
                TableHover = "#f7f8f9",
                ActionDefault = "#3a434d",
                Divider = "#e4e7eb",
                Success = "#2a6647",
                Warning = "#b08542",
                Error = "#a23b2c",
                Info = "#34618a"
            },
            LayoutProperties = new LayoutProperties
            {
                DefaultBorderRadius = "2px",
                DrawerWidthLeft = "200px"
            },
            Typography = new Typography
            {
                Default = new DefaultTypography
                {
                    FontFamily = new[] { "IBM Plex Sans", "ui-sans-serif", "system-ui", "Roboto", "Helvetica", "Arial", "sans-serif" },
                    FontSize = "13px",
                    LineHeight = "1.4"
                },
                H1 = new H1Typography
                {
                    FontFamily = new[] { "IBM Plex Serif", "Georgia", "serif" },
                    FontWeight = "600",
                    FontSize = "2rem",
                    LetterSpacing = "-0.01em"
                },
                H2 = new H2Typography
                {
                    FontFamily = new[] { "IBM Plex Serif", "Georgia", "serif" },
                    FontWeight = "600",
                    FontSize = "1.6rem",
                    LetterSpacing = "-0.01em"
                },
                H3 = new H3Typography
                {
                    FontFamily = new[] { "IBM Plex Serif", "Georgia", "serif" },
                    FontWeight = "600",
                    FontSize = "1.35rem",
                    LetterSpacing = "-0.01em"
                },
                H4 = new H4Typography
                {
                    FontFamily = new[] { "IBM Plex Serif", "Georgia", "serif" },
                    FontWeight = "600",
                    FontSize = "1.4rem",
                    LetterSpacing = "-0.01em",
                    LineHeight = "1.2"
                },
                H5 = new H5Typography
                {
                    FontFamily = new[] { "IBM Plex Serif", "Georgia", "serif" },
                    FontWeight = "600",
                    FontSize = "1.15rem",
                    LetterSpacing = "-0.005em",
                    LineHeight = "1.25"
                },
                H6 = new H6Typography
                {
                    FontFamily = new[] { "IBM Plex Sans", "ui-sans-serif", "system-ui", "sans-serif" },
                    FontWeight = "600",
                    FontSize = "1rem"
                },
                Subtitle1 = new Subtitle1Typography
                {
                    FontWeight = "500",
                    FontSize = "0.9rem"
                },
                Subtitle2 = new Subtitle2Typography
                {
                    FontWeight = "500",
                    FontSize = "0.8rem"
                },
                Body1 = new Body1Typography
                {
                    FontSize = "0.85rem",
                    LineHeight = "1.5"
                },
                Body2 = new Body2Typography
                {
                    FontSize = "0.8rem",
                    LineHeight = "1.4"
                },
                Caption = new CaptionTypography
                {
                    FontWeight = "500",
                    FontSize = "0.7rem",
                    LetterSpacing = "0.05em"
                },
                Button = new ButtonTypography
                {
                    FontWeight = "500",
                    FontSize = "0.8rem",
                    TextTransform = "none",
                    LetterSpacing = "0"
                }
            }
        };
    }
}
