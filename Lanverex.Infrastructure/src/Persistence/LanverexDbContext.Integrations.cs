/*
 * Maps integrations, their idempotency records and per-day usage rows onto the EF Core model, with
 * both child tables tied to Integration by foreign keys.
 */
using Microsoft.EntityFrameworkCore;
using Lanverex.Domain.Users;

namespace Lanverex.Infrastructure.Persistence;

public sealed partial class LanverexDbContext : DbContext
{
    private static void ConfigureIntegrations(ModelBuilder b)
    {
        b.Entity<Lanverex.Domain.Integrations.Integration>(e =>
        {
            e.HasKey(x => x.Id);
            // Ids are assigned in application code before insert; the database never generates
            // them.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.Name).HasMaxLength(60).IsRequired();
            // Hash and prefix columns use the C collation, so comparisons ignore locale rules.
            e.Property(x => x.KeyHash).HasMaxLength(64).UseCollation("C").IsRequired();
            e.Property(x => x.KeyPrefix).HasMaxLength(20).UseCollation("C").IsRequired();
            e.Property(x => x.PreviousKeyHash).HasMaxLength(64).UseCollation("C");
            e.Property(x => x.Scopes).HasMaxLength(200).UseCollation("C").IsRequired();
            e.Property(x => x.WarehouseIds).HasColumnType("text").UseCollation("C");
            // No two integrations may share a current key hash, while the previous hash is indexed
            // but may repeat.
            e.HasIndex(x => x.KeyHash).IsUnique();
            e.HasIndex(x => x.PreviousKeyHash);
            // Restrict blocks deleting a user who still owns integrations.
            e.HasOne<Lanverex.Domain.Users.User>().WithMany().HasForeignKey(x => x.UserId).OnDelete(DeleteBehavior.Restrict);
            // These members are not stored as columns.
            e.Ignore(x => x.ScopeList);
            e.Ignore(x => x.WarehouseList);
            e.Ignore(x => x.IsRevoked);
        });
        b.Entity<Lanverex.Domain.Integrations.IdempotencyRecord>(e =>
        {
            // The composite key scopes each idempotency key to one integration, so different
            // integrations may reuse a key.
            e.HasKey(x => new { x.IntegrationId, x.Key });
            e.Property(x => x.Key).HasMaxLength(100).UseCollation("C");
            e.Property(x => x.RequestHash).HasMaxLength(64).UseCollation("C").IsRequired();
            e.Property(x => x.Response).HasColumnType("text").UseCollation("C").IsRequired();
            e.HasIndex(x => x.CreatedUtc);
            // Deleting an integration also deletes its idempotency records, and its usage rows
            // likewise.
            e.HasOne<Lanverex.Domain.Integrations.Integration>().WithMany().HasForeignKey(x => x.IntegrationId).OnDelete(DeleteBehavior.Cascade);
        });
        b.Entity<Lanverex.Domain.Integrations.IntegrationUsage>(e =>
        {
            // At most one usage row exists per integration per day.
            e.HasKey(x => new { x.IntegrationId, x.Day });
            e.HasOne<Lanverex.Domain.Integrations.Integration>().WithMany().HasForeignKey(x => x.IntegrationId).OnDelete(DeleteBehavior.Cascade);
        });
    }
}
