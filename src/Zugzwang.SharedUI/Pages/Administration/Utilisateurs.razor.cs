/*
 * Renders the user administration page at its route by building the render tree by hand. It first
 * draws a header with a title and a subtitle. It then adds an AuthorizeView restricted to the
 * "Admin" role. Users in that role see a UserManagementPanel inside a small MudContainer with no
 * horizontal padding, and all other users see a warning alert. The page keeps no state of its own.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;
using Zugzwang.SharedUI.Components;

namespace Zugzwang.SharedUI.Pages.Administration;

/// <summary>
/// Page d'administration des utilisateurs (admins et arbitres).
/// </summary>
[Route("/administration/utilisateurs")]
public class Utilisateurs : ComponentBase
{
    /// <summary>
    /// Sequence numbers are literal and increase in source order, which Blazor's diffing relies on.
    /// Keep them unique and constant when inserting frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "page-header");
        builder.OpenElement(2, "div");
        builder.OpenComponent<MudText>(3);
        builder.AddComponentParameter(4, "Typo", Typo.h4);
        // Child content is a separate RenderFragment with its own builder, but its sequence
        // numbers continue the page's numbering.
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(title =>
        {
            title.AddContent(6, "Gestion des utilisateurs");
        }));
        builder.CloseComponent();
        builder.AddMarkupContent(7, "\r\n        ");
        builder.OpenComponent<MudText>(8);
        builder.AddComponentParameter(9, "Typo", Typo.body2);
        builder.AddComponentParameter(10, "Class", "header-subtitle");
        builder.AddAttribute(11, "ChildContent", (RenderFragment)(subtitle =>
        {
            subtitle.AddMarkupContent(12, "\r\n            Comptes administrateurs et arbitres\r\n        ");
        }));
        builder.CloseComponent();
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(13, "\r\n\r\n");

        // AuthorizeView picks the Authorized or NotAuthorized fragment depending on whether the
        // current user has the Admin role. Neither fragment reads its context parameter.
        builder.OpenComponent<AuthorizeView>(14);
        builder.AddComponentParameter(15, "Roles", "Admin");
        builder.AddAttribute(16, "Authorized", (RenderFragment<AuthenticationState>)(context => authorized =>
        {
            authorized.OpenComponent<MudContainer>(17);
            authorized.AddComponentParameter(18, "MaxWidth", MaxWidth.Small);
            authorized.AddComponentParameter(19, "Class", "px-0");
            authorized.AddAttribute(20, "ChildContent", (RenderFragment)(container =>
            {
                container.OpenComponent<UserManagementPanel>(21);
                container.CloseComponent();
            }));
            authorized.CloseComponent();
        }));
        builder.AddAttribute(22, "NotAuthorized", (RenderFragment<AuthenticationState>)(context => notAuthorized =>
        {
            notAuthorized.OpenComponent<MudAlert>(23);
            notAuthorized.AddComponentParameter(24, "Severity", Severity.Warning);
            notAuthorized.AddAttribute(25, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddMarkupContent(26, "\r\n            Acces reserve aux administrateurs.\r\n        ");
            }));
            notAuthorized.CloseComponent();
        }));
        // The component is closed only after both fragments are attached, because attributes must
        // be added before the component is closed.
        builder.CloseComponent();
    }
}
