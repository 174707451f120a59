/*
 * Shows an account administration panel with a form that creates accounts and a sortable table of
 * existing accounts, all built in code with MudBlazor components rather than markup. When the
 * component starts, LoadUsers fills _users from AuthService, and the _loading flag drives the
 * table's loading state. The form fields write into the _new* fields; the create button runs
 * CreateUser, which checks the input, calls the service, clears the inputs on success and reloads
 * the list. Each row's role select runs ChangeRole, and each delete button runs DeleteUser after a
 * confirmation dialog; both reload the list when the service reports success. Feedback goes to the
 * inline alert through ShowMessage, except in ChangeRole, which uses the snackbar.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Application.Interfaces;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// The component has no markup; everything it shows comes from the BuildRenderTree override below,
/// and all of its state lives in the private fields.
/// </summary>
public class UserManagementPanel : ComponentBase
{
    /// <summary>
    /// The framework's dependency injection sets these properties before OnInitializedAsync runs,
    /// so the null! initialisers only satisfy nullable analysis.
    /// </summary>
    [Inject] private IDialogService DialogService { get; set; } = null!;
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IAuthService AuthService { get; set; } = null!;

    /// <summary>
    /// LoadUsers replaces this list as a whole, and it is passed straight to the table as Items. If
    /// a load fails, the previous list stays, which is the empty list when the first load fails.
    /// </summary>
    private List<AuthUserInfo> _users = new();
    /// <summary>
    /// Starts true so the table shows its loading state from the first render until the first fetch
    /// finishes.
    /// </summary>
    private bool _loading = true;
    /// <summary>
    /// While true, the create button is disabled and shows a spinner, so a second create cannot
    /// start while one is still pending.
    /// </summary>
    private bool _creating = false;
    /// <summary>
    /// These three values are bound to the form inputs and are reset to empty only after a
    /// successful creation.
    /// </summary>
    private string _newUserName = "";
    private string _newDisplayName = "";
    private string _newPassword = "";
    /// <summary>
    /// The default matches one of the two option values in the role select. It is not reset after a
    /// creation, so the next account keeps the last role chosen.
    /// </summary>
    private string _newRole = "Arbitre";
    /// <summary>
    /// A null or empty value hides the alert. Only ShowMessage sets a value, and CreateUser clears
    /// it at the start.
    /// </summary>
    private string? _message;
    private Severity _messageSeverity = Severity.Info;

    /// <summary>
    /// Emits two sibling components: a paper with the creation form, then the user table. The
    /// integer arguments are sequence numbers that the renderer uses to match frames between
    /// renders, so they must stay literal constants and be unique in source order; gaps between
    /// them are harmless.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "Elevation", 2);
        builder.AddComponentParameter(2, "Class", "pa-4 mb-4");
        // ChildContent is passed with AddAttribute and the other values with
        // AddComponentParameter; both become parameters of the child component.
        builder.AddAttribute(3, "ChildContent", new RenderFragment(paper =>
        {
            paper.OpenComponent<MudText>(4);
            paper.AddComponentParameter(5, "Typo", Typo.h6);
            paper.AddComponentParameter(6, "Class", "mb-3");
            paper.AddAttribute(7, "ChildContent", new RenderFragment(title => title.AddContent(8, "Creer un compte")));
            paper.CloseComponent();

            // The alert and its sequence numbers 9 to 14 appear only while a message is set, so
            // the next render adds or removes the whole block.
            if (!string.IsNullOrEmpty(_message))
            {
                paper.OpenComponent<MudAlert>(9);
                paper.AddComponentParameter(10, "Severity", _messageSeverity);
                paper.AddComponentParameter(11, "Dense", true);
                paper.AddComponentParameter(12, "Class", "mb-3");
                paper.AddAttribute(13, "ChildContent", new RenderFragment(alert => alert.AddContent(14, _message)));
                paper.CloseComponent();
            }

            paper.OpenComponent<MudGrid>(15);
            paper.AddAttribute(16, "ChildContent", new RenderFragment(grid =>
            {
                grid.OpenComponent<MudItem>(17);
                grid.AddComponentParameter(18, "xs", 12);
                grid.AddComponentParameter(19, "md", 3);
                grid.AddAttribute(20, "ChildContent", new RenderFragment(item =>
                {
                    // Required and RequiredError only mark the field itself, because the button is
                    // not tied to any form. CreateUser repeats the emptiness check for the user
                    // name.
                    item.OpenComponent<MudTextField<string>>(21);
                    item.AddComponentParameter(22, "Label", "Nom d'utilisateur");
                    item.AddComponentParameter(23, "Variant", Variant.Outlined);
                    item.AddComponentParameter(24, "MaxLength", 50);
                    item.AddComponentParameter(25, "Required", true);
                    item.AddComponentParameter(26, "RequiredError", "Obligatoire");
                    item.AddComponentParameter(27, "Immediate", true);
                    item.AddComponentParameter(28, "Clearable", true);
                    item.AddComponentParameter(29, "Value", _newUserName);
                    // With Immediate set, each keystroke updates _newUserName rather than only on
                    // blur, so the field already holds the typed text when Creer is clicked. The
                    // callback is created with this as receiver, so the component re-renders after
                    // it runs.
                    item.AddComponentParameter(30, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newUserName = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(32);
                grid.AddComponentParameter(33, "xs", 12);
                grid.AddComponentParameter(34, "md", 3);
                grid.AddAttribute(35, "ChildContent", new RenderFragment(item =>
                {
                    // Although the field is marked Required, CreateUser does not check the display
                    // name, so an empty value reaches CreateUserAsync as "".
                    item.OpenComponent<MudTextField<string>>(36);
                    item.AddComponentParameter(37, "Label", "Nom affiche");
                    item.AddComponentParameter(38, "Variant", Variant.Outlined);
                    item.AddComponentParameter(39, "MaxLength", 100);
                    item.AddComponentParameter(40, "Required", true);
                    item.AddComponentParameter(41, "RequiredError", "Obligatoire");
                    item.AddComponentParameter(42, "Immediate", true);
                    item.AddComponentParameter(43, "Clearable", true);
                    item.AddComponentParameter(44, "Value", _newDisplayName);
                    item.AddComponentParameter(45, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newDisplayName = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(47);
                grid.AddComponentParameter(48, "xs", 12);
                grid.AddComponentParameter(49, "md", 2);
                grid.AddAttribute(50, "ChildContent", new RenderFragment(item =>
                {
                    // This field has no Required or MaxLength settings; the only rule on the
                    // password is the whitespace check in CreateUser.
                    item.OpenComponent<MudTextField<string>>(51);
                    item.AddComponentParameter(52, "Label", "Mot de passe");
                    item.AddComponentParameter(53, "Variant", Variant.Outlined);
                    item.AddComponentParameter(54, "InputType", InputType.Password);
                    item.AddComponentParameter(55, "Immediate", true);
                    item.AddComponentParameter(56, "Value", _newPassword);
                    item.AddComponentParameter(57, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newPassword = value));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(59);
                grid.AddComponentParameter(60, "xs", 12);
                grid.AddComponentParameter(61, "md", 2);
                grid.AddAttribute(62, "ChildContent", new RenderFragment(item =>
                {
                    // The two option strings, Admin and Arbitre, are the role values sent to the
                    // service. The per-row select in the table offers the same pair.
                    item.OpenComponent<MudSelect<string>>(63);
                    item.AddComponentParameter(64, "Label", "Role");
                    item.AddComponentParameter(65, "Variant", Variant.Outlined);
                    item.AddComponentParameter(66, "Value", _newRole);
                    item.AddComponentParameter(67, "ValueChanged", EventCallback.Factory.Create<string>(this, value => _newRole = value));
                    item.AddComponentParameter(68, "ChildContent", new RenderFragment(select =>
                    {
                        select.OpenComponent<MudSelectItem<string>>(69);
                        select.AddComponentParameter(70, "Value", "Admin");
                        select.AddComponentParameter(71, "ChildContent", new RenderFragment(option => option.AddContent(72, "Admin")));
                        select.CloseComponent();

                        select.OpenComponent<MudSelectItem<string>>(74);
                        select.AddComponentParameter(75, "Value", "Arbitre");
                        select.AddComponentParameter(76, "ChildContent", new RenderFragment(option => option.AddContent(77, "Arbitre")));
                        select.CloseComponent();
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();

                grid.OpenComponent<MudItem>(79);
                grid.AddComponentParameter(80, "xs", 12);
                grid.AddComponentParameter(81, "md", 2);
                grid.AddComponentParameter(82, "Class", "d-flex align-end");
                grid.AddAttribute(83, "ChildContent", new RenderFragment(item =>
                {
                    item.OpenComponent<MudButton>(84);
                    item.AddComponentParameter(85, "Variant", Variant.Filled);
                    item.AddComponentParameter(86, "Color", Color.Primary);
                    // OnClick runs CreateUser. Disabled follows _creating, which CreateUser sets
                    // and renders before its service call.
                    item.AddComponentParameter(87, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, CreateUser));
                    item.AddComponentParameter(88, "Disabled", _creating);
                    item.AddComponentParameter(89, "FullWidth", true);
                    item.AddAttribute(90, "ChildContent", new RenderFragment(button =>
                    {
                        // While a create is pending, a small spinner is drawn before the label
                        // inside the same button.
                        if (_creating)
                        {
                            button.OpenComponent<MudProgressCircular>(91);
                            button.AddComponentParameter(92, "Size", Size.Small);
                            button.AddComponentParameter(93, "Indeterminate", true);
                            button.AddComponentParameter(94, "Class", "mr-2");
                            button.CloseComponent();
                        }
                        button.AddContent(95, "Creer");
                    }));
                    item.CloseComponent();
                }));
                grid.CloseComponent();
            }));
            paper.CloseComponent();
        }));
        builder.CloseComponent();

        // The table sorts _users on the client, using the SortBy delegate of whichever sort label
        // is active. Loading follows _loading.
        builder.OpenComponent<MudTable<AuthUserInfo>>(97);
        builder.AddComponentParameter(98, "Items", _users);
        builder.AddComponentParameter(99, "Hover", true);
        builder.AddComponentParameter(100, "Dense", true);
        builder.AddComponentParameter(101, "Striped", true);
        builder.AddComponentParameter(102, "Loading", _loading);
        builder.AddComponentParameter(103, "SortLabel", "Trier");
        builder.AddComponentParameter(104, "HeaderContent", new RenderFragment(header =>
        {
            header.OpenComponent<MudTh>(105);
            header.AddAttribute(106, "ChildContent", new RenderFragment(th =>
            {
                th.OpenComponent<MudTableSortLabel<AuthUserInfo>>(107);
                // SortBy delegates return object, so value-type keys such as the creation date are
                // boxed.
                th.AddComponentParameter(108, "SortBy", new Func<AuthUserInfo, object>(u => u.UserName));
                th.AddComponentParameter(109, "ChildContent", new RenderFragment(label => label.AddContent(110, "Utilisateur")));
                th.CloseComponent();
            }));
            header.CloseComponent();

            header.OpenComponent<MudTh>(112);
            header.AddAttribute(113, "ChildContent", new RenderFragment(th =>
            {
                th.OpenComponent<MudTableSortLabel<AuthUserInfo>>(114);
                th.AddComponentParameter(115, "SortBy", new Func<AuthUserInfo, object>(u => u.DisplayName));
                th.AddComponentParameter(116, "ChildContent", new RenderFragment(label => label.AddContent(117, "Nom affiche")));
                th.CloseComponent();
            }));
            header.CloseComponent();

            header.OpenComponent<MudTh>(119);
            header.AddAttribute(120, "ChildContent", new RenderFragment(th =>
            {
                th.OpenComponent<MudTableSortLabel<AuthUserInfo>>(121);
                // GetEmail turns a null email into "", so the sort compares strings and null
                // emails sort as empty text.
                th.AddComponentParameter(122, "SortBy", new Func<AuthUserInfo, object>(u => GetEmail(u)));
                th.AddComponentParameter(123, "ChildContent", new RenderFragment(label => label.AddContent(124, "Email")));
                th.CloseComponent();
            }));
            header.CloseComponent();

            header.OpenComponent<MudTh>(126);
            header.AddAttribute(127, "ChildContent", new RenderFragment(th =>
            {
                th.OpenComponent<MudTableSortLabel<AuthUserInfo>>(128);
                th.AddComponentParameter(129, "SortBy", new Func<AuthUserInfo, object>(u => u.Role));
                th.AddComponentParameter(130, "ChildContent", new RenderFragment(label => label.AddContent(131, "Role")));
                th.CloseComponent();
            }));
            header.CloseComponent();

            header.OpenComponent<MudTh>(133);
            header.AddAttribute(134, "ChildContent", new RenderFragment(th =>
            {
                th.OpenComponent<MudTableSortLabel<AuthUserInfo>>(135);
                // The inscription column sorts descending on its first click. GetCreatedAt maps a
                // missing date to DateTime.MinValue, so accounts without a date come last in that
                // order.
                th.AddComponentParameter(136, "InitialDirection", SortDirection.Descending);
                th.AddComponentParameter(137, "SortBy", new Func<AuthUserInfo, object>(u => GetCreatedAt(u)));
                th.AddComponentParameter(138, "ChildContent", new RenderFragment(label => label.AddContent(139, "Inscription")));
                th.CloseComponent();
            }));
            header.CloseComponent();

            header.OpenComponent<MudTh>(141);
            header.AddComponentParameter(142, "Style", "width:60px;");
            header.AddAttribute(143, "ChildContent", new RenderFragment(th => th.AddContent(144, "Actions")));
            header.CloseComponent();
        }));
        // The row template runs once per item, with context being that row's AuthUserInfo.
        // Closures below capture context, so each row's callbacks act on its own user.
        builder.AddComponentParameter(145, "RowTemplate", new RenderFragment<AuthUserInfo>(context => row =>
        {
            row.OpenComponent<MudTd>(146);
            row.AddAttribute(147, "ChildContent", new RenderFragment(td => td.AddContent(148, context.UserName)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(150);
            row.AddAttribute(151, "ChildContent", new RenderFragment(td => td.AddContent(152, context.DisplayName)));
            row.CloseComponent();

            row.OpenComponent<MudTd>(154);
            row.AddComponentParameter(155, "Style", "font-size:0.85rem;");
            // A null email is shown as "-", while sorting treats it as "".
            row.AddAttribute(156, "ChildContent", new RenderFragment(td => td.AddContent(157, context.Email ?? "-")));
            row.CloseComponent();

            row.OpenComponent<MudTd>(159);
            row.AddAttribute(160, "ChildContent", new RenderFragment(td =>
            {
                // Only a user whose name is exactly "admin" (ordinal, case-sensitive) gets a fixed
                // Admin chip instead of a role select. The return after closing the select skips
                // the chip for every other user.
                if (context.UserName != "admin")
                {
                    td.OpenComponent<MudSelect<string>>(161);
                    td.AddComponentParameter(162, "Value", context.Role);
                    td.AddComponentParameter(163, "Dense", true);
                    td.AddComponentParameter(164, "Margin", Margin.Dense);
                    td.AddComponentParameter(165, "Variant", Variant.Outlined);
                    td.AddComponentParameter(166, "Style", "max-width:140px;");
                    // A choice passes this row's user and the new role to ChangeRole. The select
                    // shows context.Role, which changes only when a successful change reloads the
                    // list and the rows are rebuilt.
                    td.AddComponentParameter(167, "ValueChanged", EventCallback.Factory.Create<string>(this, newRole => ChangeRole(context, newRole)));
                    td.AddAttribute(168, "ChildContent", new RenderFragment(select =>
                    {
                        select.OpenComponent<MudSelectItem<string>>(169);
                        select.AddComponentParameter(170, "Value", "Admin");
                        select.AddComponentParameter(171, "ChildContent", new RenderFragment(option => option.AddContent(172, "Admin")));
                        select.CloseComponent();

                        select.OpenComponent<MudSelectItem<string>>(174);
                        select.AddComponentParameter(175, "Value", "Arbitre");
                        select.AddComponentParameter(176, "ChildContent", new RenderFragment(option => option.AddContent(177, "Arbitre")));
                        select.CloseComponent();
                    }));
                    td.CloseComponent();
                    return;
                }

                td.OpenComponent<MudChip<string>>(178);
                td.AddComponentParameter(179, "Color", Color.Error);
                td.AddComponentParameter(180, "Size", Size.Small);
                td.AddAttribute(181, "ChildContent", new RenderFragment(chip => chip.AddContent(182, "Admin")));
                td.CloseComponent();
            }));
            row.CloseComponent();

            row.OpenComponent<MudTd>(184);
            row.AddComponentParameter(185, "Style", "font-size:0.85rem;");
            row.AddAttribute(186, "ChildContent", new RenderFragment(td =>
                td.AddContent(187, context.CreatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "-")));
            row.CloseComponent();

            row.OpenComponent<MudTd>(189);
            row.AddAttribute(190, "ChildContent", new RenderFragment(td =>
            {
                // The same exact-name check as the role cell: the "admin" row gets an empty
                // actions cell with no delete button.
                if (context.UserName != "admin")
                {
                    td.OpenComponent<MudIconButton>(191);
                    td.AddComponentParameter(192, "Icon", Icons.Material.Filled.Delete);
                    td.AddComponentParameter(193, "Color", Color.Error);
                    td.AddComponentParameter(194, "Size", Size.Small);
                    // The lambda captures this row's context, so confirmation and deletion apply
                    // to the user shown in that row.
                    td.AddComponentParameter(195, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => DeleteUser(context)));
                    td.CloseComponent();
                }
            }));
            row.CloseComponent();
        }));
        // Shown whenever Items is empty, which includes the case where the first load failed.
        builder.AddComponentParameter(196, "NoRecordsContent", new RenderFragment(empty =>
        {
            empty.OpenComponent<MudText>(197);
            empty.AddAttribute(198, "ChildContent", new RenderFragment(text => text.AddContent(199, "Aucun utilisateur trouve.")));
            empty.CloseComponent();
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Because this method awaits, the component renders once with _loading true, then again after
    /// LoadUsers finishes.
    /// </summary>
    protected override async Task OnInitializedAsync()
    {
        await LoadUsers();
    }

    /// <summary>
    /// The catch swallows any exception from the service, so _loading is always reset to false
    /// afterwards. The method does not render by itself; callers rely on the render that follows
    /// the lifecycle method or event handler.
    /// </summary>
    private async Task LoadUsers()
    {
        _loading = true;
        try
        {
            _users = await AuthService.GetAllUsersAsync();
        }
        catch (Exception ex)
        {
            ShowMessage($"Erreur : {ex.Message}", Severity.Error);
        }

        _loading = false;
    }

    private async Task ChangeRole(AuthUserInfo user, string newRole)
    {
        // Picking the role the user already has returns at once, without calling the service or
        // reloading.
        if (user.Role == newRole) return;

        try
        {
            // The service reports its outcome through Succeeded and ErrorMessage. Only a success
            // reloads the list; failures and exceptions appear in the snackbar, and the inline
            // alert is left unchanged.
            var result = await AuthService.ChangeRoleAsync(user.Id, newRole);
            if (result.Succeeded)
            {
                Snackbar.Add($"Role de {user.UserName} change en {newRole}.", Severity.Success);
                await LoadUsers();
            }
            else
            {
                Snackbar.Add($"Erreur : {result.ErrorMessage}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            Snackbar.Add($"Erreur : {ex.Message}", Severity.Error);
        }
    }

    private async Task CreateUser()
    {
        // The old message is cleared first, so an earlier success or error does not stay next to a
        // new validation warning.
        _message = null;
        // An empty or whitespace-only user name or password stops the creation with a warning. The
        // display name is not checked, and the role always holds a value.
        if (string.IsNullOrWhiteSpace(_newUserName) || string.IsNullOrWhiteSpace(_newPassword))
        {
            ShowMessage("Nom d'utilisateur et mot de passe requis.", Severity.Warning);
            return;
        }

        // Rendering at once disables the button and shows the spinner before the awaited service
        // call starts.
        _creating = true;
        StateHasChanged();

        try
        {
            var result = await AuthService.CreateUserAsync(_newUserName, _newPassword, _newDisplayName, _newRole);
            if (result.Succeeded)
            {
                // The message is built before the inputs are cleared, so it still names the new
                // account. The role is kept for the next creation.
                ShowMessage($"Compte '{_newUserName}' cree avec succes.", Severity.Success);
                _newUserName = "";
                _newDisplayName = "";
                _newPassword = "";
                await LoadUsers();
            }
            else
            {
                ShowMessage($"Erreur : {result.ErrorMessage}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            ShowMessage($"Erreur : {ex.Message}", Severity.Error);
        }

        // Every outcome ends here, since the catch handles all exceptions. The button becomes
        // active again on the render that follows the finished click handler.
        _creating = false;
    }

    private async Task DeleteUser(AuthUserInfo user)
    {
        // The dialog returns a nullable bool. Any value other than true, such as cancel or closing
        // without a choice, ends the method without deleting.
        var confirm = await DialogService.ShowMessageBoxAsync(
            "Supprimer le compte",
            $"Etes-vous sur de vouloir supprimer le compte '{user.DisplayName}' ({user.UserName}) ? Cette action est irreversible.",
            yesText: "Supprimer", cancelText: "Annuler");

        if (confirm != true) return;

        try
        {
            // The account is deleted by its Id, while the messages use the user name for display.
            // On success the list reloads, so the row disappears.
            var result = await AuthService.DeleteUserAsync(user.Id);
            if (result.Succeeded)
            {
                ShowMessage($"Compte '{user.UserName}' supprime.", Severity.Success);
                await LoadUsers();
            }
            else
            {
                ShowMessage($"Erreur : {result.ErrorMessage}", Severity.Error);
            }
        }
        catch (Exception ex)
        {
            ShowMessage($"Erreur : {ex.Message}", Severity.Error);
        }
    }

    /// <summary>
    /// These helpers provide non-null sort keys for the email and inscription columns; the
    /// displayed cells handle nulls separately with "-".
    /// </summary>
    private static string GetEmail(AuthUserInfo u) => u.Email ?? "";
    private static DateTime GetCreatedAt(AuthUserInfo u) => u.CreatedAt ?? DateTime.MinValue;

    /// <summary>
    /// Only stores the text and severity; the alert appears on the next render of the component,
    /// usually the one after the current handler finishes.
    /// </summary>
    private void ShowMessage(string text, Severity severity)
    {
        _message = text;
        _messageSeverity = severity;
    }
}
