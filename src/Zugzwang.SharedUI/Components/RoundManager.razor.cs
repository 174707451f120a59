/*
 * Blazor component code-behind that holds component state: a flag, a sort mode for pairings, and a
 * reference to a rendered element.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.JSInterop;
using Microsoft.EntityFrameworkCore;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.Results;
using Zugzwang.Application.UseCases;
using Zugzwang.Domain.Enums;
using Zugzwang.Domain.Exceptions;
using Zugzwang.Domain.Services;
using Zugzwang.Domain.Results;
using Zugzwang.SharedUI.Enums;

namespace Zugzwang.SharedUI.Components;

public partial class RoundManager : ComponentBase
{
    private bool _debugMode;
    /// <summary>
    /// Starts at the enum's zero value until something assigns it.
    /// </summary>
    private PairingSortMode _pairingSortMode;
    /// <summary>
    /// A default ElementReference refers to no element, so it is only usable once rendering has
    /// assigned it.
    /// </summary>
    private ElementReference _cardsGridRef;
}
