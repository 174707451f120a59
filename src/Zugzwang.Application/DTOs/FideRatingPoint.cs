namespace Zugzwang.Application.DTOs;

/// <summary>
/// One year/month rating entry returned by olimpbase-proxy.
/// Maps directly to the JSON shape of <c>{ "year": N, "month": N, "rating": N, "games": N }</c>.
/// </summary>
public sealed record FideRatingPoint(int Year, int Month, int Rating, int? Games);
