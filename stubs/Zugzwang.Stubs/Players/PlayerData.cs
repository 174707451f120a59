// Stand-in : la petite liste de joueurs et de clubs (Data/players.json) que servent les stand-ins
// FFE (API et site) et FIDE (site et API), avec ses recherches. Ce ne sont pas les vraies bases.
using System.Globalization;
using System.Text;
using System.Text.Json;

namespace Zugzwang.Stubs.Players;

public sealed record StubClub(string Ref, string Name, string City);

/// <summary>Un mois de classement FIDE (la même partie compte pour les trois cadences).</summary>
public sealed record StubHistoryPoint(int Year, int Month, int? Standard, int? Rapid, int? Blitz, int? Games);

/// <summary>
/// Un joueur : licencié FFE s'il a une licence, joueur FIDE s'il a un identifiant FIDE.
/// Les libellés de classement suivent la FFE : F = FIDE, N = national, E = estimé.
/// </summary>
public sealed record StubPlayer(
    string? Licence, string LastName, string FirstName, string Gender, int? BirthYear,
    string? ClubRef, string? LicenceType, string? Category, long? FideId, string? Federation, string? Title,
    int? Standard, string? StandardLabel, int? Rapid, string? RapidLabel, int? Blitz, string? BlitzLabel,
    List<StubHistoryPoint>? History)
{
    public int? FideStandard => StandardLabel == "F" ? Standard : null;
    public int? FideRapid => RapidLabel == "F" ? Rapid : null;
    public int? FideBlitz => BlitzLabel == "F" ? Blitz : null;

    /// <summary>Nom à la manière de la FIDE : « Nom, Prénom ».</summary>
    public string FideName => $"{LastName}, {FirstName}";
}

public sealed class PlayerData
{
    public DateTimeOffset LastRefreshUtc { get; init; }
    public List<StubClub> Clubs { get; init; } = new();
    public List<StubPlayer> Players { get; init; } = new();

    public static PlayerData Load() =>
        JsonSerializer.Deserialize<PlayerData>(
            File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "players.json")),
            new JsonSerializerOptions(JsonSerializerDefaults.Web))!;

    public StubClub? Club(string? clubRef) => Clubs.FirstOrDefault(c => c.Ref == clubRef);

    // ── FFE ──
    private IEnumerable<StubPlayer> Licensed => Players.Where(p => p.Licence is not null);

    /// <summary>Nom (et prénom s'il est donné) commençant par le texte cherché, sans tenir compte des accents ni de la casse.</summary>
    public IEnumerable<StubPlayer> ByName(string? lastName, string? firstName) =>
        string.IsNullOrWhiteSpace(lastName)
            ? Enumerable.Empty<StubPlayer>()
            : Licensed.Where(p => Fold(p.LastName).StartsWith(Fold(lastName))
                                  && Fold(p.FirstName).StartsWith(Fold(firstName ?? "")));

    public StubPlayer? ByLicence(string licence) =>
        Licensed.FirstOrDefault(p => string.Equals(p.Licence, licence.Trim(), StringComparison.OrdinalIgnoreCase));

    public IEnumerable<StubPlayer> ByClub(string clubRef) => Licensed.Where(p => p.ClubRef == clubRef);

    public IEnumerable<StubClub> ClubsNamed(string? text) =>
        Clubs.Where(c => Fold(c.Name).Contains(Fold(text ?? "")) || Fold(c.City).Contains(Fold(text ?? "")));

    public int MemberCount(StubClub club) => ByClub(club.Ref).Count();

    // ── FIDE ──
    private IEnumerable<StubPlayer> FideRated => Players.Where(p => p.FideId is not null);

    /// <summary>Un identifiant FIDE (chiffres seuls) ou des mots tous présents dans « Nom Prénom ».</summary>
    public IEnumerable<StubPlayer> FideSearch(string? query)
    {
        var q = (query ?? "").Trim();
        if (q.Length == 0) return Enumerable.Empty<StubPlayer>();
        if (q.All(char.IsDigit)) return FideRated.Where(p => p.FideId.ToString() == q);
        var words = Fold(q).Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
        return FideRated.Where(p => words.All(w => Fold($"{p.LastName} {p.FirstName}").Contains(w)));
    }

    public StubPlayer? ByFideId(long fideId) => FideRated.FirstOrDefault(p => p.FideId == fideId);

    /// <summary>Majuscules sans accents.</summary>
    public static string Fold(string text)
    {
        var sb = new StringBuilder();
        foreach (var c in text.Trim().Normalize(NormalizationForm.FormD))
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToUpperInvariant(c));
        return sb.ToString();
    }
}
