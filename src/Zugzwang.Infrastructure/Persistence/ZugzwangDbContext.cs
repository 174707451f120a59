using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Zugzwang.Domain.Entities;

namespace Zugzwang.Infrastructure.Persistence;

/// <summary>
/// Base locale SQLite (%LOCALAPPDATA%\Zugzwang\zugzwang.db) : tournois, joueurs, inscriptions,
/// rondes, parties, équipes et dotations. Les listes (départages, règles de droits, byes demandés...)
/// sont stockées en JSON dans une colonne texte.
/// </summary>
public class ZugzwangDbContext : DbContext
{
    /// <summary>Colonne (sans propriété du domaine) : tournoi à retirer du cloud au prochain sync.</summary>
    public const string PendingCloudRemoval = "PendingCloudRemoval";

    /// <summary>Colonnes (sans propriété du domaine) : droit d'inscription calculé et règle appliquée.</summary>
    public const string FeeAmount = "FeeAmount";
    public const string FeeRuleApplied = "FeeRuleApplied";

    public ZugzwangDbContext(DbContextOptions<ZugzwangDbContext> options) : base(options) { }

    public DbSet<Tournament> Tournaments => Set<Tournament>();
    public DbSet<Player> Players => Set<Player>();
    public DbSet<TournamentRegistration> TournamentRegistrations => Set<TournamentRegistration>();
    public DbSet<Round> Rounds => Set<Round>();
    public DbSet<Game> Games => Set<Game>();
    public DbSet<Team> Teams => Set<Team>();
    public DbSet<TournamentPrizeSetup> TournamentPrizeSetups => Set<TournamentPrizeSetup>();
    public DbSet<PrizeCategory> PrizeCategories => Set<PrizeCategory>();
    public DbSet<Prize> Prizes => Set<Prize>();
    public DbSet<PrizeAward> PrizeAwards => Set<PrizeAward>();

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<Tournament>(e =>
        {
            Json(e.Property(t => t.AcceleratedPairing));
            Json(e.Property(t => t.Settings));
            Json(e.Property(t => t.TiebreakRules));
            Json(e.Property(t => t.CustomAgeCategories));
            Json(e.Property(t => t.FeeRules));
            Json(e.Property(t => t.TeamEloCategories));
            Json(e.Property(t => t.TeamTiebreakRules));
            e.Property<bool>(PendingCloudRemoval);
            e.HasMany(t => t.Registrations).WithOne().HasForeignKey(r => r.TournamentId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(t => t.Rounds).WithOne().HasForeignKey(r => r.TournamentId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(t => t.Teams).WithOne().HasForeignKey(t => t.TournamentId).OnDelete(DeleteBehavior.Cascade);
        });

        // Filet de sécurité anti-doublon : un identifiant FIDE ou fédéral ne désigne qu'une fiche.
        modelBuilder.Entity<Player>(e =>
        {
            e.Ignore(p => p.FullName);
            e.HasIndex(p => p.FideId).IsUnique().HasFilter("\"FideId\" IS NOT NULL");
            e.HasIndex(p => p.NationalId).IsUnique().HasFilter("\"NationalId\" IS NOT NULL");
            e.HasIndex(p => new { p.LastName, p.FirstName });
        });

        modelBuilder.Entity<TournamentRegistration>(e =>
        {
            Json(e.Property(r => r.RequestedByes));
            e.Property<decimal?>(FeeAmount);
            e.Property<string?>(FeeRuleApplied);
            e.HasOne(r => r.Player).WithMany().HasForeignKey(r => r.PlayerId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne(r => r.Team).WithMany(t => t.Members).HasForeignKey(r => r.TeamId).OnDelete(DeleteBehavior.SetNull);
        });

        modelBuilder.Entity<Round>(e =>
        {
            e.HasMany(r => r.Games).WithOne(g => g.Round).HasForeignKey(g => g.RoundId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne(r => r.ByeRegistration).WithMany().HasForeignKey(r => r.ByeRegistrationId).OnDelete(DeleteBehavior.SetNull);
        });

        // NO ACTION (contrôle en fin d'instruction) : la suppression en cascade d'un tournoi
        // emporte parties et inscriptions dans la même instruction.
        modelBuilder.Entity<Game>(e =>
        {
            e.HasOne(g => g.WhiteRegistration).WithMany().HasForeignKey(g => g.WhiteRegistrationId).OnDelete(DeleteBehavior.NoAction);
            e.HasOne(g => g.BlackRegistration).WithMany().HasForeignKey(g => g.BlackRegistrationId).OnDelete(DeleteBehavior.NoAction);
        });

        modelBuilder.Entity<TournamentPrizeSetup>(e =>
        {
            e.HasIndex(s => s.TournamentId).IsUnique();
            e.HasOne<Tournament>().WithMany().HasForeignKey(s => s.TournamentId).OnDelete(DeleteBehavior.Cascade);
            e.HasMany(s => s.Categories).WithOne().HasForeignKey(c => c.TournamentPrizeSetupId).OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<PrizeCategory>()
            .HasMany(c => c.Prizes).WithOne().HasForeignKey(p => p.PrizeCategoryId).OnDelete(DeleteBehavior.Cascade);

        modelBuilder.Entity<PrizeAward>(e =>
        {
            e.HasOne<Prize>().WithMany().HasForeignKey(a => a.PrizeId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<TournamentRegistration>().WithMany().HasForeignKey(a => a.RegistrationId).OnDelete(DeleteBehavior.NoAction);
        });
    }

    /// <summary>
    /// Enregistre un graphe d'entités venu d'un autre contexte : les entités absentes de la base sont
    /// insérées, les autres mises à jour colonne par colonne (les colonnes sans propriété du domaine
    /// gardent leur valeur en base).
    /// </summary>
    internal static async Task SaveGraphAsync(IDbContextFactory<ZugzwangDbContext> factory, object root, CancellationToken ct)
    {
        await using var db = await factory.CreateDbContextAsync(ct);
        await db.SaveGraphAsync(root, ct);
    }

    private async Task SaveGraphAsync(object root, CancellationToken ct)
    {
        ChangeTracker.TrackGraph(root, node => node.Entry.State = EntityState.Unchanged);
        foreach (var entry in ChangeTracker.Entries().ToList())
        {
            var stored = await entry.GetDatabaseValuesAsync(ct);
            if (stored is null)
            {
                entry.State = EntityState.Added;
                continue;
            }
            foreach (var shadow in entry.Metadata.GetProperties().Where(p => p.IsShadowProperty()))
                entry.Property(shadow.Name).CurrentValue = stored[shadow];
            entry.OriginalValues.SetValues(stored);
        }
        await SaveChangesAsync(ct);
    }

    private static readonly JsonSerializerOptions JsonOptions = new();

    private static string ToJson<T>(T value) => JsonSerializer.Serialize(value, JsonOptions);

    private static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, JsonOptions)!;

    /// <summary>Colonne texte JSON ; le comparateur détecte les modifications faites dans la liste.</summary>
    private static void Json<T>(PropertyBuilder<T> property)
    {
        property.HasConversion(
            v => ToJson(v),
            s => FromJson<T>(s),
            new ValueComparer<T>(
                (a, b) => ToJson(a) == ToJson(b),
                v => ToJson(v).GetHashCode(),
                v => FromJson<T>(ToJson(v))));
    }
}
