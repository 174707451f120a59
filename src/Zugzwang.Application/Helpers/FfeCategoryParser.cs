namespace Zugzwang.Application.Helpers;

/// <summary>
/// Décompose une catégorie combinée (ex "U14 MINIME F") en (catégorie, sexe).
/// Age labels are not enumerated: the category is everything before the trailing
/// gender letter and the gender is that letter.
///
/// Examples:
///   "U14 MINIME F" -> ("U14 MINIME", "F")
///   "U12F"         -> ("U12", "F")
///   "Senior M"     -> ("Senior", "M")
///   "MJ"           -> ("MJ", null)   // no trailing gender letter
/// </summary>
public static class FfeCategoryParser
{
    public static (string? Category, string? Sex) Parse(string? category)
    {
        if (string.IsNullOrWhiteSpace(category)) return (null, null);

        var raw = category.Trim();
        var last = char.ToUpperInvariant(raw[^1]);

        // Any label ending in F or M, case-insensitive, loses that letter as the sex, even without
        // a separating space.
        if (last is 'F' or 'M')
        {
            var cat = raw[..^1].Trim();
            // A lone "F" or "M" gives a null category rather than an empty string.
            return (string.IsNullOrEmpty(cat) ? null : cat, last.ToString());
        }

        return (raw, null);
    }
}
