/*
 * Renders nothing, and after the first render waits three seconds, asks the injected update
 * checker once, and shows a snackbar if a newer version is available. The snackbar's action button
 * opens the download URL through the operating system shell. Any exception from the check or from
 * opening the URL is swallowed.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;
using Zugzwang.Application.Interfaces;

namespace Zugzwang.SharedUI.Components;

public class UpdateNotifier : ComponentBase
{
    [Inject] private ISnackbar Snackbar { get; set; } = null!;
    [Inject] private IUpdateChecker UpdateChecker { get; set; } = null!;

    /// <summary>
    /// Set before the delay, so the check runs at most once per instance.
    /// </summary>
    private bool _checked;

    /// <summary>
    /// Left empty because the component has no markup of its own.
    /// </summary>
    protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder builder)
    {
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!firstRender || _checked) return;
        _checked = true;

        // Wait a bit so that UI is rendered before showing snackbar.
        await Task.Delay(3000);

        UpdateCheckResult? result;
        try
        {
            result = await UpdateChecker.CheckAsync();
        }
        catch
        {
            // If the check fails, no snackbar is shown.
            return;
        }

        if (result is null || !result.IsNewerAvailable) return;

        Snackbar.Add(
            $"Version {result.LatestVersion} disponible (vous avez {result.CurrentVersion}).",
            Severity.Info,
            config =>
            {
                // Keeps the snackbar open until the user closes it or clicks the action.
                config.RequireInteraction = true;
                config.ShowCloseIcon = true;
                config.Action = "Telecharger";
                config.ActionColor = Color.Primary;
                config.OnClick = _ =>
                {
                    OpenUrl(result.DownloadUrl);
                    return Task.CompletedTask;
                };
            });
    }

    private static void OpenUrl(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the system's default handler.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
            // ignore
        }
    }
}
