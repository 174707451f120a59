namespace Zugzwang.Application.Interfaces;

/// <summary>
/// Service d'import des résultats depuis un CSV XFChess (.TMT_*.csv).
/// Format : Name,Position,Elo,Rank_FIDE,ID_FIDE,Points Total,Score_Buchholz,is_Winner
/// Matching par nom normalisé (espaces/accents/casse ignorés). Si aucun match, le joueur est ajouté à la volée.
/// </summary>
public interface ITournamentCsvImportService
{
    Task<TournamentCsvImportPreview> PreviewAsync(Guid tournamentId, Stream csvStream, CancellationToken ct = default);
    Task<int> ImportAsync(Guid tournamentId, Stream csvStream, CancellationToken ct = default);
}

public record TournamentCsvImportPreview(
    int TotalRows,
    int NewPlayers,
    int ExistingPlayers,
    int AlreadyRegistered,
    int InvalidRows,
    List<string> Warnings);
