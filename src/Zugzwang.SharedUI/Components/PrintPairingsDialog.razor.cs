using Microsoft.AspNetCore.Components;
using MudBlazor;
using Zugzwang.SharedUI.Enums;

namespace Zugzwang.SharedUI.Components;

/// <summary>
/// Dialog shown before printing the pairings document, letting the user
/// pick the ordering of the rows:
///   * By board: one row per game, sorted by board number
///   * Alphabetical: one row per player, sorted by name, so a player can
///     find their table at a glance.
/// </summary>
public partial class PrintPairingsDialog
{
    [CascadingParameter]
    private IMudDialogInstance MudDialog { get; set; } = default!;

    /// <summary>
    /// Preselected, so confirming an untouched dialog prints by board.
    /// </summary>
    private PairingSortMode _mode = PairingSortMode.Board;

    private void Cancel()
    {
        MudDialog.Cancel();
    }

    private void Confirm()
    {
        // The caller reads the chosen sort mode from the result data.
        MudDialog.Close(DialogResult.Ok(_mode));
    }
}
