/*
 * Checks that a last name and a first name match a full name written in capitals, without accents
 * or hyphens, and that a different or empty first name fails the match.
 */
using Zugzwang.Application.Services;

namespace Zugzwang.Tests.Application;

public class PendingRegistrationNameMatcherTests
{
    [Fact]
    public void IsMatch_ignore_accents_casse_et_tirets_mais_exige_nom_et_prenom()
    {
        Assert.True(PendingRegistrationNameMatcher.IsMatch("Lefèvre", "Jean-Éric", "LEFEVRE Jean Eric"));
        Assert.False(PendingRegistrationNameMatcher.IsMatch("Lefèvre", "Paul", "LEFEVRE Jean Eric"));
        Assert.False(PendingRegistrationNameMatcher.IsMatch("Lefèvre", "", "LEFEVRE Jean Eric"));
    }
}
