/*
 * Maps the snake_case JSON returned by the FFE API onto C# records through JsonPropertyName
 * attributes, so System.Text.Json can bind each field without a naming policy. A player record
 * holds identity, club and rating fields, plus an optional nested FideRatingsJson that groups
 * monthly FIDE rating points per time control as lists of FideRatingPointJson.
 */
using System.Text.Json.Serialization;

namespace Zugzwang.Application.DTOs;

/// <summary>
/// Représente un joueur tel que retourné par l'API FFE (snake_case).
/// </summary>
public sealed record FfeApiPlayerJson
{
    /// <summary>
    /// Every player property is nullable, so a key missing from the JSON leaves null instead of
    /// failing deserialization.
    /// </summary>
    [JsonPropertyName("ffe_licence_number")]  public string?      FfeLicenceNumber { get; init; }
    [JsonPropertyName("last_name")]           public string?      LastName         { get; init; }
    [JsonPropertyName("first_name")]          public string?      FirstName        { get; init; }
    [JsonPropertyName("fide_id")]             public long?        FideId           { get; init; }
    [JsonPropertyName("birth_year")]          public int?         BirthYear        { get; init; }
    [JsonPropertyName("club")]                public string?      Club             { get; init; }
    [JsonPropertyName("club_slug")]           public string?      ClubSlug         { get; init; }
    [JsonPropertyName("licence_type")]        public string?      LicenceType      { get; init; }
    [JsonPropertyName("category")]            public string?      Category         { get; init; }
    [JsonPropertyName("standard_rating")]     public int?         StandardRating   { get; init; }
    [JsonPropertyName("standard_rating_label")] public string?    StandardRatingLabel { get; init; }
    [JsonPropertyName("rapid_rating")]        public int?         RapidRating      { get; init; }
    [JsonPropertyName("rapid_rating_label")]  public string?      RapidRatingLabel { get; init; }
    [JsonPropertyName("blitz_rating")]        public int?         BlitzRating      { get; init; }
    [JsonPropertyName("blitz_rating_label")]  public string?      BlitzRatingLabel { get; init; }
    /// <summary>
    /// Null when the API omits the FIDE history.
    /// </summary>
    [JsonPropertyName("fide_ratings")]        public FideRatingsJson? FideRatings  { get; init; }
}

public sealed record FideRatingsJson
{
    /// <summary>
    /// The list type is non-nullable but has no initializer, so a missing key still leaves it null.
    /// </summary>
    [JsonPropertyName("standard")]
    public List<FideRatingPointJson> Standard { get; init; }

    [JsonPropertyName("rapid")]
    public List<FideRatingPointJson> Rapid { get; init; }

    [JsonPropertyName("blitz")]
    public List<FideRatingPointJson> Blitz { get; init; }
}

public sealed record FideRatingPointJson
{
    /// <summary>
    /// Year and Month are non-nullable, so a missing key yields 0. Rating and Games stay null when
    /// absent, which keeps an unrated month apart from a rating of zero.
    /// </summary>
    [JsonPropertyName("year")]   public int  Year   { get; init; }
    [JsonPropertyName("month")]  public int  Month  { get; init; }
    [JsonPropertyName("rating")] public int? Rating { get; init; }
    [JsonPropertyName("games")]  public int? Games  { get; init; }
}
