/*
 * Sets up the EF Core model for stock levels, purchase entries, stock policies and stock
 * shortages. ConfigureStock gives StockLevel a composite key and a concurrency token, and stores
 * three PurchaseEntry lists as jsonb text serialized with DocumentJson. Both Define methods call
 * ConfigureTenantEntity first, then add lengths and indexes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Lanverex.Domain.Inventory;

namespace Lanverex.Infrastructure.Persistence;

public sealed partial class LanverexDbContext : DbContext
{
    /// <summary>Existencias por bodega y las compras con sus cargos, retenciones y pagos en JSON.</summary>
    private static void ConfigureStock(ModelBuilder mb)
    {
        mb.Entity<StockLevel>(e =>
        {
            // The composite key allows one row per product and warehouse pair.
            e.HasKey(x => new { x.ProductId, x.WarehouseId });
            // A save whose Quantity no longer matches the stored value raises
            // DbUpdateConcurrencyException instead of overwriting the stored value.
            e.Property(x => x.Quantity).IsConcurrencyToken();
        });

        mb.Entity<PurchaseEntry>(e =>
        {
            // JSON that deserializes to null becomes an empty list. The comparer checks elements
            // in order, so edits inside the list are tracked. It snapshots with ToList and hashes
            // only by count.
            e.Property(x => x.Charges)
                .HasColumnType("jsonb")
                .HasConversion(
                    v => JsonSerializer.Serialize(v, DocumentJson),
                    s => JsonSerializer.Deserialize<List<PurchaseCharge>>(s, DocumentJson) ?? new List<PurchaseCharge>(),
                    new ValueComparer<IReadOnlyList<PurchaseCharge>>(
                        (a, c) => a!.SequenceEqual(c!),
                        v => v.Count,
                        v => v.ToList()));

            e.Property(x => x.Retentions)
                .HasColumnType("jsonb")
                .HasConversion(
                    v => JsonSerializer.Serialize(v, DocumentJson),
                    s => JsonSerializer.Deserialize<List<PurchaseRetention>>(s, DocumentJson) ?? new List<PurchaseRetention>(),
                    new ValueComparer<IReadOnlyList<PurchaseRetention>>(
                        (a, c) => a!.SequenceEqual(c!),
                        v => v.Count,
                        v => v.ToList()));

            // Stored in column "pagos", which the database fills with an empty JSON array when no
            // value is inserted.
            e.Property(x => x.Payments)
                .HasColumnType("jsonb")
                .HasColumnName("pagos")
                .HasDefaultValueSql("'[]'::jsonb")
                .HasConversion(
                    v => JsonSerializer.Serialize(v, DocumentJson),
                    s => JsonSerializer.Deserialize<List<PurchasePayment>>(s, DocumentJson) ?? new List<PurchasePayment>(),
                    new ValueComparer<IReadOnlyList<PurchasePayment>>(
                        (a, c) => a!.SequenceEqual(c!),
                        v => v.Count,
                        v => v.ToList()));

            // These three members get no columns.
            e.Ignore(x => x.EffectivePayments);
            e.Ignore(x => x.OnAccount);
            e.Ignore(x => x.PaidWithAdvances);
        });
    }

    private static void DefineStockPolicy(EntityTypeBuilder<StockPolicy> e)
    {
        ConfigureTenantEntity(e);
        // The unique index allows at most one policy per product and warehouse.
        e.HasIndex(x => new { x.ProductId, x.WarehouseId }).IsUnique();
        e.HasIndex(x => x.WarehouseId);
    }

    private static void DefineStockShortage(EntityTypeBuilder<StockShortage> e)
    {
        ConfigureTenantEntity(e);
        e.Property(x => x.DocumentNumber).HasMaxLength(30).IsRequired();
        e.Property(x => x.ResolvedByName).HasMaxLength(80);
        e.Property(x => x.Resolution).HasMaxLength(300);
        e.HasIndex(x => new { x.Status, x.OccurredUtc });
        e.HasIndex(x => new { x.ProductId, x.WarehouseId });
    }
}
