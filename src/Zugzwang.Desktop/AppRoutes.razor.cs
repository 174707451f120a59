/*
 * Checks once at initialization whether the injected sync service is configured and reachable, and
 * stores the outcome in a flag.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using MudBlazor;
using Zugzwang.Application.Interfaces;
using Zugzwang.SharedUI;
using Zugzwang.SharedUI.Components;

namespace Zugzwang.Desktop;

public partial class AppRoutes
{
    [Inject] private ISyncService SyncService { get; set; } = null!;

    /// <summary>
    /// Starts true, so it reads as available until the awaited connection test completes.
    /// </summary>
    private bool _tursoAvailable = true;

    protected override async Task OnInitializedAsync()
    {
        // Tester la connexion Turso en arrière-plan (non-bloquant pour l'UI)
        if (SyncService.IsConfigured)
        {
            _tursoAvailable = await SyncService.TestConnectionAsync();
        }
        else
        {
            // An unconfigured service counts as unavailable, and no connection is attempted.
            _tursoAvailable = false;
        }
    }
}
