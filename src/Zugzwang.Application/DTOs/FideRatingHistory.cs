/*
 * Holds three read-only lists of rating points, one each for standard, rapid and blitz play.
 */
using System;
using System.Collections.Generic;

namespace Zugzwang.Application.DTOs;

public sealed record FideRatingHistory(
    IReadOnlyList<FideRatingPoint> Standard,
    IReadOnlyList<FideRatingPoint> Rapid,
    IReadOnlyList<FideRatingPoint> Blitz)
{
    /// <summary>
    /// Shared instance built on empty arrays, so IsEmpty is true for it.
    /// </summary>
    public static readonly FideRatingHistory Empty = new(
        Array.Empty<FideRatingPoint>(),
        Array.Empty<FideRatingPoint>(),
        Array.Empty<FideRatingPoint>());

    /// <summary>
    /// True only when all three lists are empty; one point in any list makes it false.
    /// </summary>
    public bool IsEmpty => Standard.Count == 0 && Rapid.Count == 0 && Blitz.Count == 0;
}
