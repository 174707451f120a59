using Zugzwang.Application.DTOs;
using Zugzwang.Application.Helpers;
using Zugzwang.Application.Interfaces;

namespace Zugzwang.Infrastructure.Services;

/// <summary>
/// Recherche d'un joueur à la fois dans les listes FFE et FIDE. Un licencié FFE dont
/// l'identifiant FIDE figure aussi dans les résultats FIDE est fusionné (source « FFE+FIDE ») ;
/// une source qui échoue ne prive pas des résultats de l'autre.
/// </summary>
public class PlayerSearchService(IFfeService ffe, IFideService fide) : IPlayerSearchService
{
    public async Task<List<UnifiedPlayerDto>> SearchAsync(string query, CancellationToken ct = default)
    {
        var q = query.Trim();
        if (q.Length == 0) return new List<UnifiedPlayerDto>();

        // « NOM Prénom » : le premier mot est le nom cherché côté FFE.
        var words = q.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        var ffeTask = OrEmptyAsync(() => ffe.SearchByNameAsync(words[0], words.Length > 1 ? words[1] : "", ct), ct);
        var fideTask = OrEmptyAsync(() => fide.SearchByNameAsync(q, ct), ct);
        var (ffeFound, fideFound) = (await ffeTask, await fideTask);

        var results = new List<UnifiedPlayerDto>();
        foreach (var f in ffeFound)
        {
            var twin = fideFound.FirstOrDefault(x => !string.IsNullOrEmpty(f.FideId) && x.FideId == f.FideId);
            results.Add(twin is null ? FromFfe(f) : Merge(FromFfe(f), twin));
            if (twin is not null) fideFound.Remove(twin);
        }
        results.AddRange(fideFound.Select(FromFide));
        return results;
    }

    private static async Task<List<T>> OrEmptyAsync<T>(Func<Task<List<T>>> search, CancellationToken ct)
    {
        try
        {
            return await search();
        }
        catch (Exception) when (!ct.IsCancellationRequested)
        {
            return new List<T>();
        }
    }

    /// <summary>FFE : « NOM Prénom » ; le classement de type F est le classement FIDE, les autres le national.</summary>
    private static UnifiedPlayerDto FromFfe(FfePlayerDto f)
    {
        var name = f.FullName.Trim().Split(' ', 2);
        var (category, sex) = FfeCategoryParser.Parse(f.Category);
        return new UnifiedPlayerDto(
            FideId: f.FideId, FfeId: f.FfeId, LastName: name[0], FirstName: name.Length > 1 ? name[1] : "",
            Federation: "FRA", Title: null,
            EloStandard: f.EloType == "F" ? f.Elo : null, EloRapid: f.EloRapidType == "F" ? f.EloRapid : null,
            NationalRating: f.EloType != "F" ? f.Elo : null,
            BirthYear: f.BirthYear, Club: f.Club, Source: "FFE", ClubRef: f.ClubRef, LicenceType: f.LicenceType,
            Category: category, Gender: sex);
    }

    /// <summary>FIDE : « Nom, Prénom ».</summary>
    private static UnifiedPlayerDto FromFide(FidePlayerDto p)
    {
        var name = p.FullName.Split(',', 2, StringSplitOptions.TrimEntries);
        return new UnifiedPlayerDto(
            FideId: p.FideId, FfeId: null, LastName: name[0].ToUpperInvariant(), FirstName: name.Length > 1 ? name[1] : "",
            Federation: p.Federation, Title: p.Title, EloStandard: p.EloStandard, EloRapid: p.EloRapid,
            NationalRating: null, BirthYear: p.BirthYear, Club: null, Source: "FIDE", Gender: p.Gender);
    }

    /// <summary>Le licencié FFE complété par sa fiche FIDE (titre, classements FIDE, année de naissance, sexe).</summary>
    private static UnifiedPlayerDto Merge(UnifiedPlayerDto ffe, FidePlayerDto fide) => ffe with
    {
        Title = fide.Title,
        EloStandard = fide.EloStandard ?? ffe.EloStandard,
        EloRapid = fide.EloRapid ?? ffe.EloRapid,
        BirthYear = fide.BirthYear ?? ffe.BirthYear,
        Gender = fide.Gender ?? ffe.Gender,
        Source = "FFE+FIDE",
    };
}
