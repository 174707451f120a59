using MudBlazor;
using Zugzwang.Application.Services;

namespace Zugzwang.SharedUI.Helpers;

/// <summary>
/// Après une recherche FFE / FIDE : si l'API a refusé et que le site a pris le relais, le message
/// de <see cref="FfeApiFallbackNotifier"/> est montré une fois, en information.
/// </summary>
public static class FfeApiFallbackNotice
{
    public static void Show(ISnackbar snackbar, FfeApiFallbackNotifier notifier)
    {
        if (notifier.ConsumeLastWarning() is { } message)
            snackbar.Add(message, Severity.Info);
    }
}
