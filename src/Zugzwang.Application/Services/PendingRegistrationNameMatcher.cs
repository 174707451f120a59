using System;
using System.Text;

namespace Zugzwang.Application.Services;

/// <summary>
/// Règle de détection automatique inscription en attente ⇄ joueur scrapé (cahier des charges §5.7).
/// </summary>
public static class PendingRegistrationNameMatcher
{
    /// <summary>
    /// Vrai si les noms normalisés du joueur en attente sont strictement présents
    /// dans le nom normalisé du joueur scrapé : nom de famille ET prénom.
    /// </summary>
    public static bool IsMatch(string lastName, string firstName, string scrapedFullName)
    {
        if (string.IsNullOrWhiteSpace(scrapedFullName))
        {
            return false;
        }

        var pendingLast = Normalize(lastName);
        var pendingFirst = Normalize(firstName);
        var scraped = Normalize(scrapedFullName);

        // Checked again after Normalize, since a name made only of punctuation becomes empty, and
        // Contains on an empty string would always be true.
        if (pendingLast.Length == 0 || pendingFirst.Length == 0 || scraped.Length == 0)
        {
            return false;
        }

        // This is a substring match, not a whole-word match, in any order. "MARTIN" also matches
        // inside "MARTINEZ".
        return scraped.Contains(pendingLast, StringComparison.Ordinal)
            && scraped.Contains(pendingFirst, StringComparison.Ordinal);
    }

    /// <summary>Majuscules sans accents, uniquement lettres/chiffres/espaces (tirets et points → espaces).</summary>
    public static string Normalize(string? input)
    {
        if (string.IsNullOrWhiteSpace(input))
        {
            return string.Empty;
        }

        var upper = RemoveDiacritics(input.Trim().ToUpperInvariant());

        var sb = new StringBuilder(upper.Length);
        // Starting true drops leading separators. Each run of non-alphanumerics collapses to one
        // space, e.g. "Jean-Luc." gives "JEAN LUC".
        var lastWasSpace = true;
        foreach (var ch in upper)
        {
            if (char.IsLetterOrDigit(ch))
            {
                sb.Append(ch);
                lastWasSpace = false;
            }
            else if (!lastWasSpace)
            {
                sb.Append(' ');
                lastWasSpace = true;
            }
        }

        return sb.ToString().Trim();
    }

    private static string RemoveDiacritics(string text)
    {
        // FormD splits "É" into "E" plus a combining accent. The NonSpacingMark filter drops the
        // accent, and FormC recomposes what is left.
        var formD = text.Normalize(System.Text.NormalizationForm.FormD);
        var sb = new StringBuilder(formD.Length);
        foreach (var ch in formD)
        {
            var category = System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch);
            if (category != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch);
            }
        }

        return sb.ToString().Normalize(System.Text.NormalizationForm.FormC);
    }
}
