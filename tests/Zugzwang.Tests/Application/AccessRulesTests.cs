/*
 * Checks two things: the role rules of TournamentAuthorizationService, and how FfeCategoryParser
 * splits a category from its sex letter. The service runs on two DispatchProxy fakes. The auth
 * fake answers every call with a task of user "u1" holding the given role, or of null when the
 * role is null. The repository fake returns the stored tournament only when the first argument
 * equals its Id. Each assertion therefore depends only on the role, the creator id and the
 * identifier passed.
 */
using System.Reflection;
using Zugzwang.Application.Helpers;
using Zugzwang.Application.Interfaces;
using Zugzwang.Application.Services;
using Zugzwang.Domain.Entities;

namespace Zugzwang.Tests.Application;

public class AccessRulesTests
{
    // Faux service : chaque méthode appelée renvoie la valeur prévue pour son nom.
    public class Fake<T> : DispatchProxy where T : class
    {
        private Func<object?[], object?> _answer = _ => null;
        protected override object? Invoke(MethodInfo? method, object?[]? args) => _answer(args!);

        public static T Answering(Func<object?[], object?> answer)
        {
            // Create builds the proxy as an instance of Fake<T>, so the cast can reach the private
            // field and set the answer before any call is made.
            var proxy = Create<T, Fake<T>>();
            ((Fake<T>)(object)proxy)._answer = answer;
            return proxy;
        }
    }

    /// <summary>
    /// The repository fake casts its first argument to Guid, so it only suits lookups keyed by a
    /// tournament id.
    /// </summary>
    private static TournamentAuthorizationService For(string? role, Tournament? stored = null) => new(
        Fake<IAuthService>.Answering(_ => Task.FromResult(role is null ? null : new AuthUserInfo("u1", "jean", "Jean", role))),
        Fake<ITournamentRepository>.Answering(args => Task.FromResult(stored?.Id == (Guid)args[0]! ? stored : null)));

    [Fact]
    public void Droits_admin_partout_arbitre_sur_ses_tournois_seulement()
    {
        var own = new Tournament { CreatedByUserId = "u1" };
        var arbitre = For("Arbitre", own);
        Assert.True(arbitre.CanCreateTournamentAsync().Result);
        Assert.True(arbitre.CanManageTournamentAsync("u1").Result);
        Assert.False(arbitre.CanDeleteTournamentAsync("u2").Result);
        Assert.True(arbitre.CanManageTournamentAsync(own.Id).Result);
        Assert.False(arbitre.CanManageTournamentAsync(Guid.NewGuid()).Result);   // tournoi introuvable

        Assert.True(For("Admin").CanManageTournamentAsync("u2").Result);
        Assert.False(For("Joueur").CanCreateTournamentAsync().Result);
        Assert.False(For(null).CanManageTournamentAsync("u1").Result);
        Assert.Null(For(null).GetCurrentUserRoleAsync().Result);
    }

    [Fact]
    public void Categorie_FFE_separee_de_la_lettre_du_sexe()
    {
        Assert.Equal(("U14 MINIME", "F"), FfeCategoryParser.Parse("U14 MINIME F"));
        Assert.Equal(("U12", "M"), FfeCategoryParser.Parse(" U12m "));
        Assert.Equal(("MJ", null), FfeCategoryParser.Parse("MJ"));
        Assert.Equal((null, "F"), FfeCategoryParser.Parse("F"));
        Assert.Equal((null, null), FfeCategoryParser.Parse("  "));
    }
}
