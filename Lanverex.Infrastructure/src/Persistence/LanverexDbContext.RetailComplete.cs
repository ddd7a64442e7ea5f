/*
 * Maps the retail area of the EF Core model: each Entity<T> block sets column lengths, keys,
 * indexes, database defaults, relationships and concurrency tokens on the ModelBuilder passed to
 * ConfigureRetailComplete, which keeps no state of its own. Some types (Product, PriceList,
 * Coupon) are configured in more than one block, and EF Core merges those calls into one mapping.
 * Purchase orders, transfers and physical counts reach their lines through cascade-deleting
 * one-to-many relationships that load automatically, while quotes and layaways map their lines as
 * owned collections. Concurrent writes are checked through the PostgreSQL xmin row version on
 * Product, Coupon and Customer, and through value tokens on lot stock quantity and gift card
 * balance.
 */
using Microsoft.EntityFrameworkCore;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Infrastructure.Persistence;

/// <summary>
/// Contexto de datos (adaptador en Infrastructure). Convenciones: tablas y columnas en
/// snake_case vía EFCore.NamingConventions (las entidades en C# quedan en PascalCase).
/// </summary>
public sealed partial class LanverexDbContext : DbContext
{
    /// <summary>
    /// Configuración del área de venta al detalle: sucursales, almacenes, catálogo y precios,
    /// inventario por lote y serie, compras, traslados, conteos, documentos de venta, clientes
    /// y los ajustes del negocio.
    /// </summary>
    private static void ConfigureRetailComplete(ModelBuilder b)
    {
        b.Entity<Branch>(e =>
        {
            ConfigureTracked<Branch>(e);
            e.Property(x => x.Code).HasMaxLength(20).IsRequired();
            e.Property(x => x.Name).HasMaxLength(80).IsRequired();
            e.Property(x => x.Address).HasMaxLength(200);
            e.Property(x => x.Phone).HasMaxLength(40);
            // Partial unique index: codes must be unique only among rows whose eliminado_utc
            // column is null, so a row with that column set no longer blocks a new branch that
            // uses the same code.
            e.HasIndex(x => x.Code).IsUnique().HasFilter("eliminado_utc IS NULL");
        });
        b.Entity<Warehouse>(e =>
        {
            e.HasIndex(x => x.BranchId);
            e.Property(x => x.IsActive).HasDefaultValue(true);
        });
        b.Entity<Product>(e =>
        {
            // HasSentinel makes EF treat NotSet, not the enum's zero, as "unset": a product
            // inserted with Kind left at NotSet is sent without that column, so the database
            // default Standard is stored and read back into the entity.
            e.Property(x => x.Kind).HasDefaultValue(ProductKind.Standard).HasSentinel(ProductKind.NotSet);
            e.Property(x => x.Attribute1Name).HasMaxLength(40);
            e.Property(x => x.Attribute1Values).HasMaxLength(1000);
            e.Property(x => x.Attribute2Name).HasMaxLength(40);
            e.Property(x => x.Attribute2Values).HasMaxLength(1000);
            e.Property(x => x.Attribute1Value).HasMaxLength(40);
            e.Property(x => x.Attribute2Value).HasMaxLength(40);
            e.Property(x => x.Plu).HasMaxLength(10);
            e.Property(x => x.ImageFile).HasMaxLength(80);
            e.HasIndex(x => x.ParentId);
            e.HasIndex(x => x.Plu);
            // Deleting a product also deletes its presentations, and the FK lives on
            // ProductPresentation.ProductId without a back-navigation.
            e.HasMany(x => x.Presentations).WithOne().HasForeignKey(x => x.ProductId).OnDelete(DeleteBehavior.Cascade);
            // Field access lets EF fill the backing collection directly; AutoInclude loads
            // presentations in every Product query unless the query calls IgnoreAutoIncludes, so
            // callers can rely on them being present.
            e.Navigation(x => x.Presentations).UsePropertyAccessMode(PropertyAccessMode.Field)
                .AutoInclude();
            // Four decimals of scale on an 18-digit precision, defaulting to 1 when the insert
            // omits the value.
            e.Property(x => x.RecipeYield).HasPrecision(18, 4).HasDefaultValue(1m);
            e.HasMany(x => x.Components).WithOne().HasForeignKey(x => x.KitId).OnDelete(DeleteBehavior.Cascade);
            e.Navigation(x => x.Components).UsePropertyAccessMode(PropertyAccessMode.Field).AutoInclude();
        });
        b.Entity<ProductPresentation>(e =>
        {
            ConfigureTracked<ProductPresentation>(e);
            e.Property(x => x.Name).HasMaxLength(30).IsRequired();
            e.Property(x => x.Barcode).HasMaxLength(64);
            // A unique index on a nullable column: under PostgreSQL's default null handling, any
            // number of presentations can have no barcode, but two equal non-null barcodes make
            // SaveChanges fail.
            e.HasIndex(x => x.Barcode).IsUnique();
        });
        b.Entity<KitComponent>(e =>
        {
            // The composite key lets a component appear only once per kit; adding the same pair
            // twice fails on save.
            e.HasKey(x => new { x.KitId, x.ComponentId });
            // The key's leading column is KitId, so this separate index serves lookups of the kits
            // that contain a given component.
            e.HasIndex(x => x.ComponentId);
        });
        b.Entity<PriceList>(e =>
        {
            ConfigureTracked<PriceList>(e);
            e.Property(x => x.Name).HasMaxLength(60).IsRequired();
            e.HasIndex(x => x.Name).IsUnique();
            // Quantities keep three decimals; precision 18 leaves 15 digits for the integer part.
            e.Property(x => x.MinQuantity).HasPrecision(18, 3);
        });
        b.Entity<ProductPrice>(e =>
        {
            // One price per product per list; the separate ProductId index below covers queries by
            // product, which the composite key (led by PriceListId) can't serve alone.
            e.HasKey(x => new { x.PriceListId, x.ProductId });
            e.HasIndex(x => x.ProductId);
            e.Property(x => x.MinQuantity).HasPrecision(18, 3);
        });
        b.Entity<PresentationPrice>(e =>
        {
            e.HasKey(x => new { x.PriceListId, x.PresentationId });
            e.HasIndex(x => x.PresentationId);
            // Prices per presentation are deleted when either the presentation or the price list
            // is deleted, via two cascading FKs.
            e.HasOne<ProductPresentation>().WithMany().HasForeignKey(x => x.PresentationId)
                .OnDelete(DeleteBehavior.Cascade);
            e.HasOne<PriceList>().WithMany().HasForeignKey(x => x.PriceListId).OnDelete(DeleteBehavior.Cascade);
        });
        // Adds to the PriceList mapping from the earlier block; both calls build the same entity
        // type.
        b.Entity<PriceList>(e =>
        {
            e.HasIndex(x => x.BranchId);
        });
        b.Entity<StockPolicy>(DefineStockPolicy);
        b.Entity<StockMovement>(e => { e.HasIndex(x => x.LotId); });
        b.Entity<PurchaseEntryLine>(e =>
        {
            e.Property(x => x.LotNumber).HasMaxLength(40);
            e.Property(x => x.Serials).HasMaxLength(4000);
        });
        b.Entity<CostLayer>(e =>
        {
            ConfigureTracked<CostLayer>(e);
            e.Property(x => x.SourceDocument).HasMaxLength(30);
            // Ordered by product, then warehouse, then receipt time, so queries filtering a
            // product in a warehouse can read its layers in ReceivedUtc order from the index.
            e.HasIndex(x => new { x.ProductId, x.WarehouseId, x.ReceivedUtc });
        });
        b.Entity<StockShortage>(DefineStockShortage);
        b.Entity<Lot>(e =>
        {
            ConfigureTracked<Lot>(e);
            e.Property(x => x.Number).HasMaxLength(40).IsRequired();
            // Lot numbers are unique per product, not globally; the same number may exist for two
            // different products.
            e.HasIndex(x => new { x.ProductId, x.Number }).IsUnique();
            e.HasIndex(x => x.ExpiresOn);
        });
        b.Entity<LotStock>(e =>
        {
            e.HasKey(x => new { x.LotId, x.WarehouseId });
            // Quantity is a concurrency token: updates include its originally read value in the
            // WHERE clause. If two operations both read 5 and each writes 3, the second matches no
            // row and SaveChanges throws DbUpdateConcurrencyException.
            e.Property(x => x.Quantity).IsConcurrencyToken();
        });
        b.Entity<SerialItem>(e =>
        {
            ConfigureTracked<SerialItem>(e);
            e.Property(x => x.Serial).HasMaxLength(60).IsRequired();
            e.Property(x => x.SourceDocument).HasMaxLength(30);
            e.Property(x => x.SaleNumber).HasMaxLength(30);
            // Serials are unique per product; the extra single-column index below serves searches
            // by serial alone, which the composite index (led by ProductId) can't.
            e.HasIndex(x => new { x.ProductId, x.Serial }).IsUnique();
            e.HasIndex(x => x.Serial);
        });
        b.Entity<Supplier>(e =>
        {
            ConfigureTracked<Supplier>(e);
            e.Property(x => x.Name).HasMaxLength(150).IsRequired();
            e.Property(x => x.TaxId).HasMaxLength(30);
            e.Property(x => x.ContactName).HasMaxLength(100);
            e.Property(x => x.Phone).HasMaxLength(40);
            e.Property(x => x.Email).HasMaxLength(120);
            e.HasIndex(x => x.Name);
        });
        b.Entity<PurchaseOrder>(e =>
        {
            ConfigureTracked<PurchaseOrder>(e);
            e.Property(x => x.Number).HasMaxLength(30).IsRequired();
            e.Property(x => x.Notes).HasMaxLength(500);
            e.HasIndex(x => x.Number).IsUnique();
            // Lines are deleted with their order and, with AutoInclude on the navigation, load
            // with every PurchaseOrder query.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.PurchaseOrderId)
                .OnDelete(DeleteBehavior.Cascade);
            e.Navigation(x => x.Lines).UsePropertyAccessMode(PropertyAccessMode.Field).AutoInclude();
        });
        b.Entity<PurchaseOrderLine>(e =>
        {
            // Lines are identified by order plus LineNo, so LineNo only needs to be unique within
            // one order.
            e.HasKey(x => new { x.PurchaseOrderId, x.LineNo });
            e.Property(x => x.ProductCode).HasMaxLength(40);
            e.Property(x => x.ProductName).HasMaxLength(150);
            // Pending is not a column, so it is computed in memory and can't be used in a LINQ
            // filter that EF translates to SQL.
            e.Ignore(x => x.Pending);
        });
        b.Entity<StockTransfer>(e =>
        {
            ConfigureTracked<StockTransfer>(e);
            e.Property(x => x.Number).HasMaxLength(30).IsRequired();
            e.Property(x => x.Notes).HasMaxLength(500);
            e.Property(x => x.RejectReason).HasMaxLength(500);
            e.Property(x => x.ReturnReason).HasMaxLength(500);
            e.Property(x => x.SentSellerName).HasMaxLength(120);
            e.Property(x => x.ReceivedSellerName).HasMaxLength(120);
            e.HasIndex(x => x.Number).IsUnique();
            // Same pattern as purchase orders: lines cascade with the transfer and are loaded
            // automatically.
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.TransferId).OnDelete(DeleteBehavior.Cascade);
            e.Navigation(x => x.Lines).UsePropertyAccessMode(PropertyAccessMode.Field).AutoInclude();
        });
        b.Entity<StockTransferLine>(e =>
        {
            e.HasKey(x => new { x.TransferId, x.LineNo });
            e.HasIndex(x => x.ProductId);
            e.Property(x => x.ProductCode).HasMaxLength(40);
            e.Property(x => x.ProductName).HasMaxLength(150);
            e.Property(x => x.Serials).HasMaxLength(4000);
        });
        b.Entity<PhysicalCount>(e =>
        {
            ConfigureTracked<PhysicalCount>(e);
            e.Property(x => x.Number).HasMaxLength(30).IsRequired();
            e.Property(x => x.Scope).HasMaxLength(200);
            e.Property(x => x.AdjustmentNumber).HasMaxLength(30);
            e.HasIndex(x => x.Number).IsUnique();
            // Filtered unique index: at most one count per warehouse can have estado = 1; saving a
            // second one for the same warehouse fails.
            e.HasIndex(x => x.WarehouseId).IsUnique().HasFilter("estado = 1");
            e.HasMany(x => x.Lines).WithOne().HasForeignKey(x => x.CountId).OnDelete(DeleteBehavior.Cascade);
            e.Navigation(x => x.Lines).UsePropertyAccessMode(PropertyAccessMode.Field).AutoInclude();
        });
        b.Entity<PhysicalCountLine>(e =>
        {
            e.HasKey(x => new { x.CountId, x.ProductId });
            e.Property(x => x.ProductCode).HasMaxLength(40);
            e.Property(x => x.ProductName).HasMaxLength(150);
            // Difference is not stored; like other ignored members it exists only on the loaded
            // object.
            e.Ignore(x => x.Difference);
        });
        // Second Product block; it only adds the xmin shadow property to the mapping above.
        b.Entity<Product>(e =>
        {
            // Token de concurrencia optimista del catálogo. Postgres expone la
            // fila con su propia columna xmin del motor.
            e.Property<uint>("xmin").HasColumnName("xmin").IsRowVersion();
        });
        b.Entity<Coupon>(e =>
        {
            // Same xmin row-version check as Product: a stale Coupon update affects no row and
            // raises DbUpdateConcurrencyException.
            e.Property<uint>("xmin").HasColumnName("xmin").IsRowVersion();
        });
        b.Entity<Customer>(e =>
        {
            e.Property<uint>("xmin").HasColumnName("xmin").IsRowVersion();
        });
        b.Entity<SaleLine>(e =>
        {
            // A line inserted with Factor at 0 (the CLR default) is sent without the column, so
            // the database stores 1.
            e.Property(x => x.Factor).HasDefaultValue(1m);
            // Seriales al detalle: CSV de etiquetas; 4000 caracteres deja margen.
            e.Property(x => x.Serials).HasMaxLength(4000);
            // BaseQuantity is not mapped, so it has no column and is not persisted.
            e.Ignore(x => x.BaseQuantity);
        });
        b.Entity<SalePayment>(e =>
        {
            e.Property(x => x.MethodName).HasMaxLength(60);
            e.Property(x => x.Reference).HasMaxLength(80);
        });
        b.Entity<Sale>(e =>
        {
            e.Property(x => x.SourceDocument).HasMaxLength(30);
        });
        b.Entity<SaleDraftLine>(e =>
        {
            e.Property(x => x.PresentationName).HasMaxLength(30);
            e.Property(x => x.Factor).HasDefaultValue(1m);
            // Serie(s) informada(s) en el borrador: CSV de etiquetas; 4000 caracteres deja margen.
            e.Property(x => x.Serials).HasMaxLength(4000);
            // SerialList is not mapped; only the Serials text column is stored.
            e.Ignore(x => x.SerialList);
        });
        b.Entity<PaymentMethodConfig>(e =>
        {
            ConfigureTracked<PaymentMethodConfig>(e);
            e.Property(x => x.Name).HasMaxLength(60).IsRequired();
            e.Property(x => x.QrFile).HasMaxLength(80);
            // Payment method names are unique only among rows whose eliminado_utc is null,
            // matching the branch code rule.
            e.HasIndex(x => x.Name).IsUnique().HasFilter("eliminado_utc IS NULL");
        });
        b.Entity<Campaign>(e =>
        {
            ConfigureTracked<Campaign>(e);
            e.Property(x => x.Name).HasMaxLength(100).IsRequired();
            e.Property(x => x.Subject).HasMaxLength(150);
            e.Property(x => x.Body).HasMaxLength(2000).IsRequired();
            e.Property(x => x.LastError).HasMaxLength(300);
            // Index on creation time, for listing campaigns by date.
            e.HasIndex(x => x.CreatedUtc);
        });
        b.Entity<LoyaltyMovement>(e =>
        {
            ConfigureTracked<LoyaltyMovement>(e);
            e.Property(x => x.Document).HasMaxLength(30);
            // Customer first, then time: fits a customer's history in date order.
            e.HasIndex(x => new { x.CustomerId, x.OccurredUtc });
            e.HasIndex(x => x.SaleId);
        });
        b.Entity<Coupon>(e =>
        {
            ConfigureTracked<Coupon>(e);
            e.Property(x => x.Code).HasMaxLength(30).IsRequired();
            e.Property(x => x.Name).HasMaxLength(80).IsRequired();
            e.HasIndex(x => x.Code).IsUnique();
            // Branch ids are kept in one text column of up to 2000 characters; the ignored
            // Branches member below has no column of its own.
            e.Property(x => x.BranchIds).HasMaxLength(2000);
            e.Ignore(x => x.Branches);
        });
        b.Entity<CouponRedemption>(e =>
        {
            ConfigureTracked<CouponRedemption>(e);
            // Non-unique index on coupon plus customer, for counting or finding the redemptions a
            // customer made with one coupon.
            e.HasIndex(x => new { x.CouponId, x.CustomerId });
            e.HasIndex(x => x.SaleId);
        });
        b.Entity<DisplayAd>(e =>
        {
            ConfigureTracked<DisplayAd>(e);
            e.Property(x => x.Title).HasMaxLength(80).IsRequired();
            e.Property(x => x.FileName).HasMaxLength(80).IsRequired();
            e.HasIndex(x => x.SortOrder);
        });
        b.Entity<GiftCard>(e =>
        {
            ConfigureTracked<GiftCard>(e);
            e.Property(x => x.Code).HasMaxLength(30).IsRequired();
            e.HasIndex(x => x.Code).IsUnique();
            // Balance is a concurrency token. With 500 on the card, two debits of 300 both read
            // 500; the first writes 200, the second's WHERE Balance = 500 matches nothing and
            // SaveChanges throws, so the card can't be debited twice from the same read.
            e.Property(x => x.Balance).IsConcurrencyToken();
        });
        b.Entity<GiftCardMovement>(e =>
        {
            ConfigureTracked<GiftCardMovement>(e);
            e.Property(x => x.Document).HasMaxLength(30);
            e.HasIndex(x => x.GiftCardId);
        });
        b.Entity<AccountEntry>(e =>
        {
            ConfigureTracked<AccountEntry>(e);
            e.Property(x => x.Document).HasMaxLength(30);
            e.HasIndex(x => new { x.CustomerId, x.OccurredUtc });
            // Signed is not a column, so it can't be used in a SQL-translated query.
            e.Ignore(x => x.Signed);
        });
        b.Entity<CashReceipt>(e =>
        {
            // Same mapping effect regardless of where this line sits relative to ConfigureTracked;
            // EF applies each property setting to the same builder.
            e.Property(x => x.Note).HasMaxLength(200);

            ConfigureTracked<CashReceipt>(e);
            e.Property(x => x.Number).HasMaxLength(30).IsRequired();
            // Documento al que atañe (factura, apartado o cotización), por convención de número.
            e.Property(x => x.TargetNumber).HasMaxLength(30);
            // Snapshot del método de pago: los reportes no dependen del catálogo editable.
            e.Property(x => x.MethodName).HasMaxLength(60);
            e.Property(x => x.Reference).HasMaxLength(80);
            e.Property(x => x.UserName).HasMaxLength(80);
            // Receipt numbers are unique across all cash sessions; the CashSessionId index serves
            // listing the receipts of one session.
            e.HasIndex(x => x.Number).IsUnique();
            e.HasIndex(x => x.CashSessionId);
            // Change is not persisted.
            e.Ignore(x => x.Change);
        });
        // Anticipos o abonos a cuenta de clientes u organizaciones (tabla `advances`), y sus aplicaciones:
        // cuánto de cada anticipo se aplicó a cada factura o apartado (tabla `advance_applications`).
        b.Entity<Advance>(e =>
        {
            ConfigureTracked<Advance>(e);
            e.Property(x => x.Number).HasMaxLength(30).IsRequired();
            // De quién es el dinero: snapshot del nombre y RNC o cédula al momento del cobro.
            e.Property(x => x.PartyName).HasMaxLength(200).IsRequired();
            e.Property(x => x.PartyDocument).HasMaxLength(30);
            // Snapshot del método de pago: el reporte no depende del catálogo editable.
            e.Property(x => x.MethodName).HasMaxLength(60);
            e.Property(x => x.Reference).HasMaxLength(80);
            e.Property(x => x.Note).HasMaxLength(200);
            e.Property(x => x.UserName).HasMaxLength(80);
            e.HasIndex(x => x.Number).IsUnique();
            // La consulta frecuente es "anticipos y saldo a favor de esta persona".
            e.HasIndex(x => new { x.Party, x.PartyId });
        });
        b.Entity<AdvanceApplication>(e =>
        {
            ConfigureTracked<AdvanceApplication>(e);
            e.Property(x => x.AdvanceNumber).HasMaxLength(30).IsRequired();
            e.Property(x => x.PartyName).HasMaxLength(200).IsRequired();
            e.Property(x => x.PartyDocument).HasMaxLength(30);
            e.Property(x => x.TargetNumber).HasMaxLength(30).IsRequired();
            e.HasIndex(x => new { x.Party, x.PartyId });
            // Index for listing every application of one advance.
            e.HasIndex(x => x.AdvanceId);
        });
        // Cotizaciones (tabla `quotes`): líneas como entidades propias (owned) y datos del cliente
        // en caché para imprimir/mostrar sin repetir consultas.
        b.Entity<Quote>(e =>
        {
            ConfigureTracked<Quote>(e);
            e.Property(x => x.Number).HasMaxLength(30).IsRequired();
            e.Property(x => x.CustomerName).HasMaxLength(150);
            e.Property(x => x.CustomerDocument).HasMaxLength(30);
            e.Property(x => x.Notes).HasMaxLength(500);
            e.Property(x => x.UserName).HasMaxLength(80);
            e.Property(x => x.SaleNumber).HasMaxLength(30);
            e.HasIndex(x => x.Number).IsUnique();
            // Owned collection: lines have no DbSet of their own, are stored in a separate table
            // and are loaded with their quote automatically, so no AutoInclude is set;
            // ConfigureDocumentLine applies the same line mapping that layaways use.
            e.OwnsMany(x => x.Lines, l => ConfigureDocumentLine(l));
            // Field access makes EF fill the backing collection rather than a property setter.
            e.Navigation(x => x.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
        });
        b.Entity<Layaway>(e =>
        {
            ConfigureTracked<Layaway>(e);
            e.Property(x => x.Number).HasMaxLength(30).IsRequired();
            e.Property(x => x.CustomerName).HasMaxLength(150);
            e.Property(x => x.CustomerDocument).HasMaxLength(30);
            e.Property(x => x.SaleNumber).HasMaxLength(30);
            e.HasIndex(x => x.Number).IsUnique();
            // Customer plus Status, for finding one customer's layaways in a given status.
            e.HasIndex(x => new { x.CustomerId, x.Status });
            e.OwnsMany(x => x.Lines, l => ConfigureDocumentLine(l));
            e.Navigation(x => x.Lines).UsePropertyAccessMode(PropertyAccessMode.Field);
            // Balance is not stored, so it exists only on the loaded object.
            e.Ignore(x => x.Balance);
        });
        // Datos del negocio editables. Los que el código necesita leer en cada
        // impresión si el operador no configuró nada, tienen el mismo default que su valor histórico.
        b.Entity<BusinessProfile>(e =>
        {
            // For these non-nullable defaults, EF omits the column on insert when the value equals
            // the CLR default: a profile inserted with ScalePrefixFrom at 0 is stored as 20, and
            // ValuationMethod at 0 as 1.
            e.Property(x => x.ValuationMethod).HasDefaultValue(1);
            e.Property(x => x.ScalePrefixFrom).HasDefaultValue(20);
            e.Property(x => x.ScalePrefixTo).HasDefaultValue(29);
            e.Property(x => x.ScalePluDigits).HasDefaultValue(5);
            e.Property(x => x.CustomerDisplayMessages).HasMaxLength(1000);
            e.Property(x => x.ExpiryWarningDays).HasDefaultValue(30);
            // Percent with two decimals and at most three integer digits (precision 5, scale 2);
            // the default is 10.
            e.Property(x => x.SuggestedTipPercent).HasPrecision(5, 2).HasDefaultValue(10m);
            e.Property(x => x.KitchenWarnMinutes).HasDefaultValue(15);
            e.Property(x => x.KitchenLateMinutes).HasDefaultValue(25);
            // Loyalty amounts keep two decimals; the defaults are 1000 per point and 10 per point
            // value, with a minimum redemption of 100.
            e.Property(x => x.LoyaltyAmountPerPoint).HasPrecision(18, 2).HasDefaultValue(1000m);
            e.Property(x => x.LoyaltyPointValue).HasPrecision(18, 2).HasDefaultValue(10m);
            e.Property(x => x.LoyaltyMinRedeem).HasDefaultValue(100);
        });
        b.Entity<MessagingSettings>(e =>
        {
            ConfigureTracked<MessagingSettings>(e);
            // The protected secret columns allow 500 and 2000 characters.
            e.Property(x => x.SmtpPasswordProtected).HasMaxLength(500);
            e.Property(x => x.WhatsAppTokenProtected).HasMaxLength(2000);
            e.Property(x => x.WhatsAppTemplate).HasMaxLength(100);
            e.Property(x => x.OwnerEmail).HasMaxLength(150);
            e.Property(x => x.OwnerWhatsApp).HasMaxLength(30);
            e.Property(x => x.AlertsTemplate).HasMaxLength(100);
            // Default summary hour is 21 when the insert leaves the value at 0.
            e.Property(x => x.DailySummaryHour).HasDefaultValue(21);
            e.Property(x => x.WhatsAppLanguage).HasMaxLength(10);
            e.Property(x => x.DefaultCountryCode).HasMaxLength(5);
            // EmailEnabled and WhatsAppEnabled are not columns, so they exist only on the loaded
            // object.
            e.Ignore(x => x.EmailEnabled);
            e.Ignore(x => x.WhatsAppEnabled);
        });
    }
}
