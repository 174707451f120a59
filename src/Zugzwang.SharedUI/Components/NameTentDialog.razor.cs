/*
 * Dialog that holds a tent width and height in centimetres, estimates tents per page from them,
 * and closes returning that pair, or cancels.
 */
using Microsoft.AspNetCore.Components;
using MudBlazor;

namespace Zugzwang.SharedUI.Components;

public partial class NameTentDialog : ComponentBase
{
    [CascadingParameter]
    private IMudDialogInstance? MudDialog { get; set; }

    private float _widthCm = 12f;
    private float _heightCm = 4f;

    /// <summary>
    /// Truncates each division and floors it at one, so oversized tents still count one; defaults
    /// give 27.7/12 → 2 per row, 19/4 → 4 rows, 8 tents.
    /// </summary>
    private int EstimateTentsPerPage()
    {
        var perRow = Math.Max(1, (int)(27.7f / _widthCm));
        var rows = Math.Max(1, (int)(19f / _heightCm));
        return perRow * rows;
    }

    private void Print()
    {
        // On renvoie les dimensions a la page appelante via le DialogResult.
        MudDialog?.Close(DialogResult.Ok((_widthCm, _heightCm)));
    }

    private void Cancel()
    {
        MudDialog?.Cancel();
    }
}
