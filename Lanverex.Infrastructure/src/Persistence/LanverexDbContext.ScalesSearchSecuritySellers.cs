/*
 * Maps the scale, search, security and seller parts of the EF Core model onto the database. Each
 * of the four static methods receives the same ModelBuilder and adds mappings to it. Product and
 * BusinessProfile are configured in more than one place, and EF Core merges those calls into a
 * single entity configuration. Text search uses stored computed columns built by a database
 * function and compared under the "C" collation.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Lanverex.Application.Abstractions;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Scales;
using Lanverex.Domain.Users;
using Microsoft.EntityFrameworkCore.Query.SqlExpressions;

namespace Lanverex.Infrastructure.Persistence;

public sealed partial class LanverexDbContext : DbContext
{
    /// <summary>
    /// Limits the product's scale key to three characters. The same Product entity gets its search
    /// columns in ConfigureSearch.
    /// </summary>
    private static void ConfigureScales(ModelBuilder b)
    {
        b.Entity<Product>(e => e.Property(x => x.ScaleKey).HasMaxLength(3));
        b.Entity<LabelScale>(e =>
        {
            e.HasKey(x => x.Id);
            // Ids are assigned by the application, so EF Core sends the given value and never asks
            // the database to generate one.
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.Name).HasMaxLength(60).IsRequired();
            e.Property(x => x.Brand).HasMaxLength(20).IsRequired();
            e.Property(x => x.Model).HasMaxLength(20).IsRequired();
            // Fifteen characters is exactly the longest dotted IPv4 address, such as
            // 255.255.255.255.
            e.Property(x => x.Ip).HasMaxLength(15).IsRequired();
            e.Property(x => x.PcIp).HasMaxLength(15);
        });

        b.Entity<ScaleProductSync>(e =>
        {
            // The composite key allows only one sync row for each pair of scale and product.
            e.HasKey(x => new { x.ScaleId, x.ProductId });
            e.Property(x => x.SentFingerprint).HasMaxLength(64);
            e.Property(x => x.ErrorFingerprint).HasMaxLength(64);
            e.Property(x => x.Error).HasMaxLength(300);
            // Cascade on both foreign keys means deleting either the scale or the product also
            // removes its sync rows.
            e.HasOne<LabelScale>().WithMany().HasForeignKey(x => x.ScaleId).OnDelete(DeleteBehavior.Cascade);
            e.HasOne<Product>().WithMany().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);
        });

        // Cabecera del ticket de báscula. El número es único por báscula y fecha de venta:
        // el mismo correlativo en dos básculas no choca.
        b.Entity<ScaleTicket>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.Number).HasMaxLength(10).IsRequired();
            e.Property(x => x.Total).HasPrecision(18, 2);
            e.Property(x => x.Raw).HasMaxLength(4000).IsRequired();
            e.Property(x => x.Warnings).HasMaxLength(2000);
            e.Property(x => x.SaleNumber).HasMaxLength(30);
            e.HasIndex(x => new { x.ScaleId, x.Number, x.SaleUtc }).IsUnique();
            e.HasIndex(x => x.Status);
            e.HasIndex(x => x.DraftId);
            // Restrict here, unlike the cascade on sync rows, blocks deleting a scale while it
            // still has tickets.
            e.HasOne<LabelScale>().WithMany().HasForeignKey(x => x.ScaleId).OnDelete(DeleteBehavior.Restrict);
            // Lines belong to their ticket and are deleted with it. AutoInclude loads them on
            // every ticket query without an explicit Include. Field access makes EF Core read and
            // write the backing field instead of the property.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(l => l.TicketId).OnDelete(DeleteBehavior.Cascade);
            e.Navigation(x => x.Lines).UsePropertyAccessMode(PropertyAccessMode.Field).AutoInclude();
        });

        b.Entity<ScaleTicketLine>(e =>
        {
            // Position orders the lines within one ticket and must be unique per ticket.
            e.HasKey(x => new { x.TicketId, x.Position });
            e.Property(x => x.Plu).HasMaxLength(6).IsRequired();
            // Weight keeps four decimals, while money values keep two.
            e.Property(x => x.WeightKg).HasPrecision(18, 4);
            e.Property(x => x.Amount).HasPrecision(18, 2);
            e.Property(x => x.UnitPrice).HasPrecision(18, 2);
        });
    }

    private static void ConfigureSearch(ModelBuilder b)
    {
        // Traduce SqlText.Binary a una comparación con intercalación "C".
        b.HasDbFunction(typeof(SqlText).GetMethod(nameof(SqlText.Binary))!)
         .HasTranslation(args => new CollateExpression(args[0], "C"));

        // Each search key is a stored column computed in the database from its source column. The
        // code index supports lookups by normalized code.
        b.Entity<Product>(e =>
        {
            SearchKey(e.Property(x => x.NameKey), "nombre_busqueda", "nombre");
            SearchKey(e.Property(x => x.CodeKey), "codigo_busqueda", "codigo");
            e.HasIndex(x => x.CodeKey);
        });
        b.Entity<Customer>(e =>
        {
            SearchKey(e.Property(x => x.NameKey), "nombre_busqueda", "nombre");
            SearchKey(e.Property(x => x.DocumentKey), "documento_busqueda", "numero_documento");
            SearchKey(e.Property(x => x.EmailKey), "correo_busqueda", "correo");
            e.HasIndex(x => x.DocumentKey);
        });
        // Joins four normalized fields with chr(1) as a separator. The coalesce calls stop a NULL
        // supplier name, supplier NIT or reference from turning the whole value into NULL, because
        // PostgreSQL's || yields NULL when either side is NULL. The numero field is not wrapped in
        // coalesce.
        b.Entity<PurchaseEntry>(e => e.Property(x => x.SearchKey)
            .HasColumnName("busqueda").HasColumnType("text").UseCollation("C")
            .HasComputedColumnSql("lanverex.texto_busqueda(numero) || chr(1) || coalesce(lanverex.texto_busqueda(proveedor_nombre), '') || chr(1) || coalesce(lanverex.texto_busqueda(proveedor_nit), '') || chr(1) || coalesce(lanverex.texto_busqueda(factura_referencia), '')", stored: true));
        // Each composite index begins with Status, so queries that filter by status and then range
        // or sort by the date can use it.
        b.Entity<Layaway>(e => e.HasIndex(x => new { x.Status, x.ClosedUtc }));
        b.Entity<Quote>(e => e.HasIndex(x => new { x.Status, x.CreatedUtc }));
        b.Entity<StockTransfer>(e => e.HasIndex(x => new { x.Status, x.SentUtc }));
        b.Entity<CashReceipt>(e => e.HasIndex(x => x.TargetId));
    }

    /// <summary>
    /// Maps the property to a text column with "C" collation. Its value is stored and computed as
    /// lanverex.texto_busqueda applied to the source column. Because the column is computed, EF
    /// Core treats it as database-generated rather than writing it.
    /// </summary>
    private static void SearchKey<T>(PropertyBuilder<T> p, string column, string source) =>
        p.HasColumnName(column).HasColumnType("text").UseCollation("C")
         .HasComputedColumnSql($"lanverex.texto_busqueda({source})", stored: true);

    private static void ConfigureSecurity(ModelBuilder b)
    {
        // Una alerta por sesión, usuario y patrón: la detección puede repetirse
        // sin duplicar el aviso del mismo abuso.
        b.Entity<FraudAlert>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.RegisterName).HasMaxLength(80).IsRequired();
            e.Property(x => x.UserName).HasMaxLength(80).IsRequired();
            e.Property(x => x.Amount).HasPrecision(18, 2);
            e.Property(x => x.ReviewedBy).HasMaxLength(80);
            e.Property(x => x.ReviewNote).HasMaxLength(500);
            e.HasIndex(x => new { x.CashSessionId, x.UserId, x.Pattern }).IsUnique();
            e.HasIndex(x => x.DetectedUtc);
        });

        // Historial de entrada y salida del usuario.
        b.Entity<TimeClockEntry>(e =>
        {
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).ValueGeneratedNever();
            e.Property(x => x.UserName).HasMaxLength(80).IsRequired();
            e.Property(x => x.InTerminal).HasMaxLength(80);
            e.Property(x => x.OutTerminal).HasMaxLength(80);
            e.Property(x => x.ClosedBy).HasMaxLength(80);
            // IsOpen and Hours are not mapped to columns. They exist only on the object.
            e.Ignore(x => x.IsOpen);
            e.Ignore(x => x.Hours);
            // The first index serves one user's history by clock-in time. The second serves
            // time-range queries across all users.
            e.HasIndex(x => new { x.UserId, x.InUtc });
            e.HasIndex(x => x.InUtc);
        });
    }

    private static void ConfigureSellers(ModelBuilder b)
    {
        // Vendedor es una entidad propia y una venta sin vendedor es válida:
        // vendedor_id queda NULL.
        b.Entity<Seller>(e =>
        {
            e.ToTable("venta_vendedor");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id").ValueGeneratedNever();
            e.Property(x => x.Code).HasColumnName("codigo").HasMaxLength(10).IsRequired();
            e.Property(x => x.Name).HasColumnName("nombre").HasMaxLength(120).IsRequired();
            e.Property(x => x.DocumentNumber).HasColumnName("documento").HasMaxLength(20);
            // All branch ids fit into one text column of up to 2000 characters.
            e.Property(x => x.BranchIds).HasColumnName("sucursales").HasMaxLength(2000);
            e.Property(x => x.IsActive).HasColumnName("activo");
            e.Property(x => x.DeletedUtc).HasColumnName("eliminado_utc");
            e.Property(x => x.DeletedById).HasColumnName("eliminado_por_id");
            // Único entre vendedores vivos: un borrado lógico libera el código.
            e.HasIndex(x => x.Code).IsUnique().HasFilter("eliminado_utc IS NULL");
        });

        // Meta mensual: una por vendedor, año y mes.
        b.Entity<SellerGoal>(e =>
        {
            e.ToTable("venta_vendedor_meta");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id").ValueGeneratedNever();
            e.Property(x => x.SellerId).HasColumnName("vendedor_id");
            e.Property(x => x.Year).HasColumnName("anio");
            e.Property(x => x.Month).HasColumnName("mes");
            e.Property(x => x.Amount).HasColumnName("meta");
            // A second goal for the same seller, year and month fails on insert.
            e.HasIndex(x => new { x.SellerId, x.Year, x.Month }).IsUnique();
        });

        // Vendedor guardado en la venta, indexado por fecha de emisión.
        b.Entity<Sale>(e =>
        {
            // SellerName is stored next to the id on each sale.
            e.Property(x => x.SellerId).HasColumnName("vendedor_id");
            e.Property(x => x.SellerName).HasColumnName("vendedor_nombre").HasMaxLength(120);
            e.HasIndex(x => new { x.SellerId, x.IssuedUtc });
        });

        // Modo de pedir vendedor en caja.
        b.Entity<BusinessProfile>(e =>
            e.Property(x => x.SellerMode).HasColumnName("pedir_vendedor"));

        // Cliente de caja y cliente por omisión.
        b.Entity<BusinessProfile>(e =>
        {
            e.Property(x => x.PosCustomer).HasColumnName("cliente_caja");
            // The default customer id is stored in its own column, cliente_caja_id, next to
            // cliente_caja.
            e.Property(x => x.DefaultCustomerId).HasColumnName("cliente_caja_id");
        });
    }
}
