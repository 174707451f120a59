using System.Text.Json.Serialization;

namespace Zugzwang.Application.DTOs;

/// <summary>
/// Maps the raw JSON response from api.fide.com/v1/players/{id}.
/// Used as the deserialization target before converting to <see cref="FidePlayerDto"/>.
/// </summary>
public sealed record FideApiPlayerJson
{
    /// <summary>
    /// Numeric here but a string in FidePlayerDto, so conversion must format it.
    /// </summary>
    [JsonPropertyName("fide_id")]
    public long? FideId { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    [JsonPropertyName("federation")]
    public string? Federation { get; init; }

    [JsonPropertyName("title")]
    public string? Title { get; init; }

    /// <summary>
    /// Nullable, so a missing rating key deserializes as null, not 0; Rapid and Blitz likewise.
    /// </summary>
    [JsonPropertyName("standard")]
    public int? Standard { get; init; }

    [JsonPropertyName("rapid")]
    public int? Rapid { get; init; }

    [JsonPropertyName("blitz")]
    public int? Blitz { get; init; }
}
