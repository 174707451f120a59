/*
 * Shows a login card in place of the wrapped content whenever AuthorizeView reports no
 * authenticated user, and renders ChildContent once one is. The email and password fields are
 * bound to private fields. A click on the button or Enter in either field runs HandleLogin, which
 * calls the injected auth service. The outcome is kept in _loading and _errorMessage, which the
 * render tree reads on the next render. The inputs and button are disabled while a login is
 * running or while the TursoAvailable parameter is false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Application.Interfaces;

namespace Zugzwang.SharedUI.Components;

public class LoginOverlay : ComponentBase
{
    /// <summary>
    /// Two-way bound to the email field through its ValueChanged callback, so it holds whatever was
    /// last typed, untrimmed, and is null until the first edit.
    /// </summary>
    private string? _userName;
    private string? _password;
    /// <summary>
    /// Shown in an error alert only when non-empty. A null ErrorMessage from a failed login
    /// therefore leaves the card without an alert.
    /// </summary>
    private string? _errorMessage;
    /// <summary>
    /// True only while HandleLogin awaits the auth service. The render tree uses it to disable all
    /// three controls and to show the spinner inside the button.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Local copy of the TursoAvailable parameter, refreshed in OnParametersSet. Rendering reads
    /// this field rather than the parameter.
    /// </summary>
    private bool _tursoAvailable;

    /// <summary>
    /// Resolved from dependency injection before the first render. The null-forgiving initializer
    /// only silences the nullable warning.
    /// </summary>
    [Inject]
    private IAuthService AuthService { get; set; } = null!;

    [Parameter]
    public RenderFragment? ChildContent { get; set; }

    /// <summary>
    /// When false, the card shows a warning alert and every input is disabled, so no login can be
    /// started from the card.
    /// </summary>
    [Parameter]
    public bool TursoAvailable { get; set; }

    /// <summary>
    /// Built once per component instance and handed to MudThemeProvider in the not-authorized
    /// branch. It sets only the dark palette.
    /// </summary>
    private readonly MudTheme _theme = new()
    {
        PaletteDark = new PaletteDark
        {
            Primary = "#808080", Secondary = "#4A4A4C", Tertiary = "#969698",
            Info = "#007AFF", Success = "#34C759", Warning = "#FF9500", Error = "#FF3B30",
            Background = "#0A0A0A", Surface = "#1A1A1A", AppbarBackground = "#1A1A1A",
            TextPrimary = "#F5F5F7", TextSecondary = "#86868B", Divider = "#2C2C2E",
            DrawerBackground = "#0A0A0A", ActionDefault = "#F5F5F7"
        }
    };

    /// <summary>
    /// Runs on each parameter update. A parent that flips TursoAvailable re-enables or disables the
    /// form on the next render without recreating the component.
    /// </summary>
    protected override void OnParametersSet()
    {
        _tursoAvailable = TursoAvailable;
    }

    /// <summary>
    /// Each sequence number is a fixed literal so the renderer can match frames between renders.
    /// When editing, keep them unique and constant rather than computed, or diffing will misplace
    /// content.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenComponent<Microsoft.AspNetCore.Components.Authorization.AuthorizeView>(0);
        // The authorized branch emits only ChildContent, so a null ChildContent renders nothing
        // once the user is authenticated.
        __builder.AddAttribute(1, "Authorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) =>
        {
            __builder2.AddContent(2, ChildContent);
        }));
        __builder.AddAttribute(3, "NotAuthorized", (Microsoft.AspNetCore.Components.RenderFragment<Microsoft.AspNetCore.Components.Authorization.AuthenticationState>)((context) => (__builder2) =>
        {
            // The MudBlazor theme, popover, dialog and snackbar providers are emitted inside the
            // not-authorized branch only, ahead of the card that uses MudBlazor components.
            __builder2.OpenComponent<MudBlazor.MudThemeProvider>(4);
            __builder2.AddComponentParameter(5, "Theme", _theme);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(6, "\r\n        ");
            __builder2.OpenComponent<MudBlazor.MudPopoverProvider>(7);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(8, "\r\n        ");
            __builder2.OpenComponent<MudBlazor.MudDialogProvider>(9);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(10, "\r\n        ");
            __builder2.OpenComponent<MudBlazor.MudSnackbarProvider>(11);
            __builder2.CloseComponent();
            __builder2.AddMarkupContent(12, "\r\n\r\n        ");

            // The actual login card
            __builder2.OpenComponent<MudBlazor.MudContainer>(13);
            __builder2.AddComponentParameter(14, "MaxWidth", MaxWidth.Medium);
            __builder2.AddComponentParameter(15, "Class", "d-flex align-center justify-center");
            __builder2.AddComponentParameter(16, "Style", "min-height: 100vh;");
            __builder2.AddAttribute(17, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder3) =>
            {
                __builder3.OpenComponent<MudBlazor.MudPaper>(18);
                __builder3.AddComponentParameter(19, "Elevation", 0);
                __builder3.AddComponentParameter(20, "Class", "pa-8");
                __builder3.AddComponentParameter(21, "Style", "border-radius: var(--radius-lg); width: 100%; max-width: 420px; border: 1px solid var(--border);");
                __builder3.AddAttribute(22, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder4) =>
                {
                    __builder4.OpenComponent<MudBlazor.MudStack>(23);
                    __builder4.AddComponentParameter(24, "AlignItems", AlignItems.Center);
                    __builder4.AddComponentParameter(25, "Spacing", 2);
                    __builder4.AddAttribute(26, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        __builder5.AddMarkupContent(27, "<span class=\"brand-mark\" style=\"width:32px;height:32px;\"><span></span><span></span><span></span><span></span></span>\r\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudText>(28);
                        __builder5.AddComponentParameter(29, "Typo", Typo.h4);
                        __builder5.AddAttribute(30, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                        {
                            __builder6.AddContent(31, "Zugzwang");
                        }));
                        __builder5.CloseComponent();
                        __builder5.AddMarkupContent(32, "\r\n                    ");
                        __builder5.OpenComponent<MudBlazor.MudText>(33);
                        __builder5.AddComponentParameter(34, "Typo", Typo.body2);
                        __builder5.AddComponentParameter(35, "Class", "muted");
                        __builder5.AddAttribute(36, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder6) =>
                        {
                            __builder6.AddContent(37, "Connexion requise");
                        }));
                        __builder5.CloseComponent();
                    }));
                    __builder4.CloseComponent();
                    // Checked on every render, so clearing _errorMessage at the start of
                    // HandleLogin hides the previous alert as soon as that render happens.
                    if (!string.IsNullOrEmpty(_errorMessage))
                    {
                        __builder4.OpenComponent<MudBlazor.MudAlert>(38);
                        __builder4.AddComponentParameter(39, "Severity", Severity.Error);
                        __builder4.AddComponentParameter(40, "Class", "mt-4");
                        __builder4.AddComponentParameter(41, "Dense", true);
                        __builder4.AddAttribute(42, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                        {
                            __builder5.AddContent(43, _errorMessage);
                        }));
                        __builder4.CloseComponent();
                    }

                    // Warning and error alerts can appear together. The error alert comes first
                    // because it is emitted earlier.
                    if (!_tursoAvailable)
                    {
                        __builder4.OpenComponent<MudBlazor.MudAlert>(44);
                        __builder4.AddComponentParameter(45, "Severity", Severity.Warning);
                        __builder4.AddComponentParameter(46, "Class", "mt-4");
                        __builder4.AddComponentParameter(47, "Dense", true);
                        __builder4.AddAttribute(48, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                        {
                            __builder5.AddMarkupContent(49, "\r\n                        Connexion a Turso indisponible. Verifiez votre connexion internet et la configuration de synchronisation.\r\n                    ");
                        }));
                        __builder4.CloseComponent();
                    }
                    __builder4.OpenComponent<MudBlazor.MudTextField<string>>(50);
                    __builder4.AddComponentParameter(51, "Label", "Email");
                    __builder4.AddComponentParameter(52, "Variant", Variant.Outlined);
                    __builder4.AddComponentParameter(53, "Class", "mt-6");
                    __builder4.AddComponentParameter(54, "Adornment", Adornment.Start);
                    __builder4.AddComponentParameter(55, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M20 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V6c0-1.1-.9-2-2-2zm0 4l-8 5-8-5V6l8 5 8-5v2z\"/>");
                    // The same condition appears on both fields and the button. Example: _loading
                    // false but _tursoAvailable false still gives Disabled = true.
                    __builder4.AddComponentParameter(56, "Disabled", _loading || !_tursoAvailable);
                    __builder4.AddComponentParameter(57, "Placeholder", "Saisissez l'email utilise lors de l'inscription");
                    // Both fields share HandleKeyUp, so Enter in either field submits the form,
                    // just like the button.
                    __builder4.AddComponentParameter(58, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyUp));
                    __builder4.AddComponentParameter(59, "Value", _userName);
                    // The lambda writes the new text straight into _userName. The third argument
                    // only lets the callback infer the string type.
                    __builder4.AddComponentParameter(60, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, __value => _userName = __value, _userName!)));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(61, "\r\n\r\n                ");
                    __builder4.OpenComponent<MudBlazor.MudTextField<string>>(62);
                    __builder4.AddComponentParameter(63, "Label", "Mot de passe");
                    __builder4.AddComponentParameter(64, "Variant", Variant.Outlined);
                    __builder4.AddComponentParameter(65, "Class", "mt-3");
                    __builder4.AddComponentParameter(66, "InputType", InputType.Password);
                    __builder4.AddComponentParameter(67, "Adornment", Adornment.Start);
                    __builder4.AddComponentParameter(68, "AdornmentIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M18 8h-1V6c0-2.76-2.24-5-5-5S7 3.24 7 6v2H6c-1.1 0-2 .9-2 2v10c0 1.1.9 2 2 2h12c1.1 0 2-.9 2-2V10c0-1.1-.9-2-2-2zm-6 9c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2zm3.1-9H8.9V6c0-1.71 1.39-3.1 3.1-3.1 1.71 0 3.1 1.39 3.1 3.1v2z\"/>");
                    __builder4.AddComponentParameter(69, "Disabled", _loading || !_tursoAvailable);
                    __builder4.AddComponentParameter(70, "OnKeyUp", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyUp));
                    __builder4.AddComponentParameter(71, "Value", _password);
                    __builder4.AddComponentParameter(72, "ValueChanged", EventCallback.Factory.Create<string>(this, Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.CreateInferredEventCallback<string>(this, __value => _password = __value, _password!)));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(73, "\r\n\r\n                ");
                    __builder4.OpenComponent<MudBlazor.MudButton>(74);
                    __builder4.AddComponentParameter(75, "Variant", Variant.Filled);
                    __builder4.AddComponentParameter(76, "Color", Color.Primary);
                    __builder4.AddComponentParameter(77, "FullWidth", true);
                    __builder4.AddComponentParameter(78, "Class", "mt-4");
                    __builder4.AddComponentParameter(79, "Size", Size.Large);
                    __builder4.AddComponentParameter(80, "Disabled", _loading || !_tursoAvailable);
                    // The method group is wrapped as a Func<Task>, so the click's MouseEventArgs
                    // is discarded and HandleLogin runs with no arguments.
                    __builder4.AddComponentParameter(81, "OnClick", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, new Func<Task>(HandleLogin)));
                    __builder4.AddAttribute(82, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        // The spinner is placed before the button label. The label text itself is
                        // present in every state.
                        if (_loading)
                        {
                            __builder5.OpenComponent<MudBlazor.MudProgressCircular>(83);
                            __builder5.AddComponentParameter(84, "Size", Size.Small);
                            __builder5.AddComponentParameter(85, "Indeterminate", true);
                            __builder5.AddComponentParameter(86, "Class", "mr-2");
                            __builder5.CloseComponent();
                        }
                        __builder5.AddMarkupContent(87, "                    Se connecter\r\n                ");
                    }));
                    __builder4.CloseComponent();
                    __builder4.AddMarkupContent(88, "\r\n\r\n                ");
                    __builder4.OpenComponent<MudBlazor.MudText>(89);
                    __builder4.AddComponentParameter(90, "Typo", Typo.caption);
                    __builder4.AddComponentParameter(91, "Align", Align.Center);
                    __builder4.AddComponentParameter(92, "Class", "mt-3");
                    __builder4.AddComponentParameter(93, "Style", "opacity: 0.4;");
                    __builder4.AddAttribute(94, "ChildContent", (Microsoft.AspNetCore.Components.RenderFragment)((__builder5) =>
                    {
                        __builder5.AddMarkupContent(95, "\r\n                    Acces reserve aux administrateurs et arbitres\r\n                ");
                    }));
                    __builder4.CloseComponent();
                }));
                __builder3.CloseComponent();
            }));
            __builder2.CloseComponent();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Only the exact key value "Enter" triggers a login. Every other key is ignored, and typing
    /// still reaches the fields through ValueChanged.
    /// </summary>
    private async Task HandleKeyUp(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            await HandleLogin();
        }
    }

    /// <summary>
    /// Because the handler is an EventCallback on this component, a render follows its synchronous
    /// part and another follows completion. The spinner and disabled state therefore show while
    /// LoginAsync is pending.
    /// </summary>
    private async Task HandleLogin()
    {
        // Whitespace-only input counts as empty. Example: a password of "   " sets the message and
        // returns without touching _loading or calling the service.
        if (string.IsNullOrWhiteSpace(_userName) || string.IsNullOrWhiteSpace(_password))
        {
            _errorMessage = "Veuillez saisir votre email et mot de passe.";
            return;
        }

        // Set before the first await so the render that follows the synchronous part already shows
        // the disabled, loading state.
        _loading = true;
        _errorMessage = null;

        try
        {
            // Both values are non-blank here but are passed untrimmed. On success nothing else
            // changes; whether the card is replaced by ChildContent depends on the authentication
            // state AuthorizeView sees.
            var result = await AuthService.LoginAsync(_userName, _password);
            if (!result.Succeeded)
            {
                _errorMessage = result.ErrorMessage;
            }
        }
        catch (Exception ex)
        {
            // Any exception from the service is shown to the user with its Message appended after
            // a fixed prefix, rather than propagating to the renderer.
            _errorMessage = "Erreur de connexion : " + ex.Message;
        }
        finally
        {
            // Runs on success, failure and exception alike, so the form is always re-enabled once
            // the call ends.
            _loading = false;
        }
    }
}
