using System.Globalization;
using System.Text.Json;
using Zugzwang.Application.DTOs;

namespace Zugzwang.Application.Helpers;

/// <summary>
/// Mapper vers le contrat unique <see cref="FfePlayerDto"/>.
/// Field mapping :
///   StandardRating / RapidRating / BlitzRating -> valeur si > 0, sinon null
///   *RatingLabel        -> *RatingType (trim + majuscules)
///   Category            -> Category (trim, vide -> null)
///   LastName + FirstName -> FullName ("LASTNAME Firstname")
///   FfeLicenceNumber    -> FfeId
/// Toute valeur manquante => null / omise (pas de "0").
/// </summary>
public static class FfeApiMapper
{
    public static List<FfePlayerDto> ParsePlayers(string json)
    {
        var list = JsonSerializer.Deserialize<List<FfeApiPlayerJson>>(json, Json);
        return list?.Select(Map).ToList() ?? new List<FfePlayerDto>();
    }

    public static FfePlayerDto? ParsePlayer(string json)
    {
        var one = JsonSerializer.Deserialize<FfeApiPlayerJson>(json, Json);
        return one is null ? null : Map(one);
    }

    public static FfePlayerDto Map(FfeApiPlayerJson p)
    {
        var name = $"{p.LastName} {p.FirstName}".Trim();
        // FfeLicenceNumber is a mandatory (non-nullable) DTO field: an empty
        // string is used as fallback when missing.
        var licence  = p.FfeLicenceNumber ?? "";

        return new FfePlayerDto(
            FfeId:                 licence,
            FullName:              name,
            Elo:                   Positive(p.StandardRating),
            EloType:               NormType(p.StandardRatingLabel),
            EloRapid:              Positive(p.RapidRating),
            EloRapidType:          NormType(p.RapidRatingLabel),
            EloBlitz:              Positive(p.BlitzRating),
            EloBlitzType:          NormType(p.BlitzRatingLabel),
            Category:              NormalizeCategory(p.Category),   // ""/ws -> null
            Club:                  Blank(p.Club),
            LicenceType:           Blank(p.LicenceType),
            ClubRef:               Blank(p.ClubSlug),
            FideId:                p.FideId is > 0 ? p.FideId.Value.ToString(CultureInfo.InvariantCulture) : null,
            BirthYear:             p.BirthYear is > 0 ? p.BirthYear : null
        );
    }

    /// <summary>fide_ratings (champ API) -> historique FIDE normalisé.</summary>
    public static FideRatingHistory ParseFideHistory(string json)
    {
        var one = JsonSerializer.Deserialize<FfeApiPlayerJson>(json, Json);
        var f = one?.FideRatings;
        if (f is null) return FideRatingHistory.Empty;
        return new FideRatingHistory(Conv(f.Standard), Conv(f.Rapid), Conv(f.Blitz));
    }

    private static List<FideRatingPoint> Conv(List<FideRatingPointJson>? points) =>
        points?
            .Where(x => x.Rating is > 0 && x.Month is >= 1 and <= 12 && x.Year > 1900)
            .Select(x => new FideRatingPoint(x.Year, x.Month, x.Rating!.Value, x.Games))
            .OrderBy(x => x.Year).ThenBy(x => x.Month)
            .ToList()
        ?? new List<FideRatingPoint>();

    // Treat <= 0 as missing (omitted).
    private static int?    Positive(int? v)    => v is > 0 ? v : null;
    private static string? Blank(string? s)    => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    private static string? NormType(string? label) => string.IsNullOrWhiteSpace(label) ? null : label.Trim().ToUpperInvariant();

    /// <summary>Trim ; "" ou espaces -> null.</summary>
    public static string? NormalizeCategory(string? cat) => 
        string.IsNullOrWhiteSpace(cat) ? null : cat.Trim();

    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };
}
