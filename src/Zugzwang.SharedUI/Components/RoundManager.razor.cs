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
using Zugzwang.Infrastructure.Persistence;
using Zugzwang.SharedUI.Enums;

namespace Zugzwang.SharedUI.Components;

public partial class RoundManager : ComponentBase
{
    private bool _processing;
    private bool _debugMode;
    private int _selectedRoundNumber;
    private bool _editingCompletedRound;
    private int _incompleteRoundNumber;
    private PairingSortMode _pairingSortMode;
    private ResultEntryFilter _resultFilter;
    private Guid? _focusedGameId;
    private ElementReference _cardsGridRef;
    private bool _preventDefaultOnKey;
    private bool _loadingProposals;
}
