using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using MudBlazor;
using Zugzwang.Application.DTOs;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.Interfaces;
using Zugzwang.Domain.Entities;

namespace Zugzwang.SharedUI.Components;

public partial class RoundManager : ComponentBase
{
    private async Task HandleProposal(ResultSubmissionDto proposal)
    {
        try
        {
            var game = Tournament?.Rounds.SelectMany(r => r.Games)
                .FirstOrDefault(g => g.Id == proposal.GameId);
            if (game == null) { _onlineProposals.Remove(proposal.GameId); return; }

            await RoundService.RecordResultAsync(game.Id, proposal.ProposedResult);
            game.Result = proposal.ProposedResult;
            await SubmissionPull.MarkConsumedAsync(proposal.Id);
            _onlineProposals.Remove(proposal.GameId);
            Snackbar.Add($"Echiquier {game.Board} : {FormatResult(proposal.ProposedResult)} (valide)", Severity.Success);
        }
        catch (Exception ex) { Snackbar.Add($"Erreur : {ex.Message}", Severity.Error); }
    }
}
