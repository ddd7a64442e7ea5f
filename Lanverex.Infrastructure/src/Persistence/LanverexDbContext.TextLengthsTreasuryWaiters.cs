/*
 * Declares the text-length guard, Spanish field labels and the EF Core mappings of the treasury
 * and waiter entities onto Spanish-named tables and columns, plus shared mapping helpers for
 * document lines, entity keys and UTC dates. GuardTextLengths reads the HasMaxLength values set by
 * the Configure methods, so each limit declared here both sizes a column and sets the limit the
 * guard enforces. FieldLabel supplies the subject of the guard's error message.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Restaurant;
using Lanverex.Domain.Users;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Accounting;
using Lanverex.Domain.Sales;

namespace Lanverex.Infrastructure.Persistence;

public sealed partial class LanverexDbContext : DbContext
{
        /// <summary>Validates declared text lengths up front so the app surfaces a friendly
    /// message instead of a database truncation error. Covers added and modified text properties;
    /// unbounded columns (MaxLength null) are skipped.</summary>
    private void GuardTextLengths()
    {
        // Walks every tracked entry; only added and modified ones are checked.
        foreach (var entry in ChangeTracker.Entries())
        {
            // Deleted and unchanged entries are never rejected, so a row already over a limit can
            // still be deleted.
            if (entry.State != EntityState.Added && entry.State != EntityState.Modified) continue;

            foreach (var prop in entry.Properties)
            {
                // Nullable and non-nullable string properties both report typeof(string), so both
                // are checked.
                if (prop.Metadata.ClrType != typeof(string)) continue;
                var maxLength = prop.Metadata.GetMaxLength();
                // The pattern unwraps the int? limit; a null limit means an unbounded column,
                // which is skipped.
                if (maxLength is not { } limit) continue;
                // Skip properties with a value converter: either the converter handles
                // size management or the column is not a character type at all.
                if (prop.Metadata.GetValueConverter() is not null) continue;
                // Only the native character column types get the friendly message.
                var columnType = prop.Metadata.GetColumnType();
                // A null column type means the provider picks it from the max length, so the
                // property is still checked. An explicit type such as "varchar(80)" or
                // "nvarchar(20)" contains "char" and is checked; any explicit type without "char"
                // is skipped.
                if (columnType is not null
                    && !columnType.Contains("char", StringComparison.OrdinalIgnoreCase)) continue;
                // Only inserts and real writes: a modified entity is often just loaded, and its
                // legacy rows trip up even when the field is untouched.
                if (entry.State == EntityState.Modified && !prop.IsModified) continue;
                // Null values pass. Length counts UTF-16 code units: an 81-character Name against
                // a limit of 80 gets past this line and throws.
                if (prop.CurrentValue is not string value || value.Length <= limit) continue;

                // Stops at the first oversized value, so later violations in the same save are not
                // reported. For a CashConcept Name of 81 characters the message reads "El nombre
                // admite máximo 80 caracteres."
                throw new Lanverex.Domain.Common.DomainException("field.too_long",
                    $"{FieldLabel(prop.Metadata.Name)} admite máximo {limit} caracteres.");
            }
        }
    }

    /// <summary>Spanish label of a column for validation messages.</summary>
    internal static string FieldLabel(string property) => property switch
    {
        "Name" or "DisplayName" => "El nombre",
        "FirstName" => "Los nombres",
        "LastName" => "Los apellidos",
        "TradeName" => "El nombre comercial",
        "Email" or "CustomerEmail" or "OwnerEmail" => "El correo",
        "Phone" or "OwnerWhatsApp" => "El teléfono",
        "Address" => "La dirección",
        "Code" => "El código",
        "Barcode" => "El código de barras",
        "TaxId" or "Nit" => "El NIT",
        "DocumentNumber" or "CustomerDocument" => "El número de documento",
        "ContactName" or "ContactPerson" => "La persona de contacto",
        "Description" => "La descripción",
        "Note" or "Notes" => "Las observaciones",
        "Reason" => "El motivo",
        "Reference" => "La referencia",
        "Prefix" => "El prefijo",
        "PostalCode" => "El código postal",
        "AccountNumber" => "El número de cuenta",
        "Position" => "El cargo",
        "Bank" => "El banco",
        "Lot" => "El lote",
        _ => "Un texto",
    };

        /// <summary>Maps the treasury entities: the cash concept catalog, the concept columns of
    /// Cash Movements, the treasury documents and how purchase entries were paid.</summary>
    private static void ConfigureTreasury(ModelBuilder b)
    {
        // Ids are never generated by the database, so the caller must set Id before the concept is
        // added.
        b.Entity<CashConcept>(e =>
        {
            e.ToTable("caja_concepto");
            e.HasKey(x => x.Id);
            e.Property(x => x.Id).HasColumnName("id").ValueGeneratedNever();
            // The 80-character limit matches CashMovement's concept_nombre, and the 12-character
            // account matches its cuenta, so a concept's name and account fit those movement
            // columns.
            e.Property(x => x.Name).HasColumnName("nombre").HasMaxLength(80).IsRequired();
            e.Property(x => x.Flow).HasColumnName("tipo");
            e.Property(x => x.Account).HasColumnName("cuenta").HasMaxLength(12).IsRequired();
            e.Property(x => x.AsksThirdParty).HasColumnName("pide_tercero");
            e.Property(x => x.Use).HasColumnName("uso");
            e.Property(x => x.IsActive).HasColumnName("activo");
            e.Property(x => x.SortOrder).HasColumnName("orden");
            e.Property(x => x.DeletedUtc).HasColumnName("eliminado_utc");
            e.Property(x => x.DeletedById).HasColumnName("eliminado_por_id");
        });

        // Keeps the concept name and account in the movement's own columns beside ConceptId, so
        // reading them needs no join to caja_concepto.
        b.Entity<CashMovement>(e =>
        {
            e.Property(x => x.ConceptId).HasColumnName("concepto_id");
            e.Property(x => x.ConceptName).HasColumnName("concepto_nombre").HasMaxLength(80);
            e.Property(x => x.Account).HasColumnName("cuenta").HasMaxLength(12);
            e.Property(x => x.ThirdPartyDocument).HasColumnName("tercero_documento").HasMaxLength(20);
            e.Property(x => x.ThirdPartyName).HasColumnName("tercero_nombre").HasMaxLength(120);
            // Indexes ConceptId for lookups of movements by concept.
            e.HasIndex(x => x.ConceptId);
        });

        // The document mapping is kept in its own ConfigureTreasuryDocument method.
        b.Entity<TreasuryDocument>(ConfigureTreasuryDocument);

        b.Entity<PurchaseEntry>(e =>
        {
            // No length or converter is set, so the column type follows the provider's convention
            // for PaidWith's CLR type.
            e.Property(x => x.PaidWith).HasColumnName("pagada_con");
        });

    }

    /// <summary>Maps the waiters, their tip payouts and the restaurant settings that refer to them.</summary>
    private static void ConfigureWaiters(ModelBuilder b)
    {
        b.Entity<Waiter>(e =>
        {
            e.ToTable("restaurante_mesero");
            e.HasKey(x => x.Id);
            // Waiter ids are set by the application, like the other tables in this mapping.
            e.Property(x => x.Id).HasColumnName("id").ValueGeneratedNever();
            e.Property(x => x.Code).HasColumnName("codigo").HasMaxLength(10).IsRequired();
            e.Property(x => x.Name).HasColumnName("nombre").HasMaxLength(120).IsRequired();
            e.Property(x => x.DocumentNumber).HasColumnName("documento").HasMaxLength(20);
            e.Property(x => x.Phone).HasColumnName("telefono").HasMaxLength(20);
            // The branch ids share one column capped at 2000 characters, which the text-length
            // guard enforces when the property is a plain string.
            e.Property(x => x.BranchIds).HasColumnName("sucursales").HasMaxLength(2000);
            e.Property(x => x.UserId).HasColumnName("usuario_id");
            // Precision (6, 2) holds values up to 9999.99.
            e.Property(x => x.TipPoints).HasColumnName("puntos_propina").HasPrecision(6, 2);
            e.Property(x => x.PinHash).HasColumnName("pin_hash").HasMaxLength(200);
            e.Property(x => x.IsActive).HasColumnName("activo");
            e.Property(x => x.DeletedUtc).HasColumnName("eliminado_utc");
            e.Property(x => x.DeletedById).HasColumnName("eliminado_por_id");
            // Codes need only be unique among rows whose eliminado_utc is null, so a soft-deleted
            // waiter's code can be reused. The filter uses raw column names and must match the
            // HasColumnName values above.
            e.HasIndex(x => x.Code).IsUnique().HasFilter("eliminado_utc IS NULL");
            // A user can be linked to at most one live waiter, while any number of waiters can
            // have no user.
            e.HasIndex(x => x.UserId).IsUnique().HasFilter("eliminado_utc IS NULL AND usuario_id IS NOT NULL");
        });

        b.Entity<TipPayout>(e =>
        {
            e.ToTable("restaurante_propina_pago");
            e.HasKey(x => x.Id);
            // Payout ids are also assigned by the application.
            e.Property(x => x.Id).HasColumnName("id").ValueGeneratedNever();
            e.Property(x => x.WaiterId).HasColumnName("mesero_id");
            e.Property(x => x.Name).HasColumnName("nombre").HasMaxLength(120).IsRequired();
            e.Property(x => x.From).HasColumnName("desde");
            e.Property(x => x.To).HasColumnName("hasta");
            e.Property(x => x.Amount).HasColumnName("valor");
            e.Property(x => x.CashMovementId).HasColumnName("movimiento_caja_id");
            e.Property(x => x.PaidById).HasColumnName("pagado_por_id");
            e.Property(x => x.PaidUtc).HasColumnName("pagado_utc");
            // Composite index on the payout period, with desde as the leading column.
            e.HasIndex(x => new { x.From, x.To });
        });

        b.Entity<DiningTable>(e =>
        {
            e.Property(x => x.WaiterId).HasColumnName("mesero_id");
        });

        b.Entity<RegisteredTerminal>(e =>
        {
            e.Property(x => x.OrderTaker).HasColumnName("tomapedidos");
            e.Property(x => x.OrderTakerDecidedBy).HasColumnName("tomapedidos_decidido_por").HasMaxLength(120);
        });

        b.Entity<BusinessProfile>(e =>
        {
            e.Property(x => x.WaiterMode).HasColumnName("pedir_mesero");
            e.Property(x => x.TipSplit).HasColumnName("reparto_propina");
            // Precision (5, 2) holds values up to 999.99.
            e.Property(x => x.KitchenTipPercent).HasColumnName("propina_cocina_pct").HasPrecision(5, 2);
        });
    }

    /// <summary>
    /// General defaults keep property names as written and match them case-sensitively when
    /// reading.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions DocumentJson =
        new(System.Text.Json.JsonSerializerDefaults.General);

    /// <summary>
    /// On write, a Utc value is kept and any other Kind is converted with ToUniversalTime, which
    /// treats Unspecified as local time; on read, the stored value is only stamped as Utc. Example:
    /// 10:00 Local at UTC-5 is stored as 15:00 and read back as 15:00 Utc.
    /// </summary>
    private sealed class UtcDateTimeConverter : ValueConverter<DateTime, DateTime>
    {
        public UtcDateTimeConverter() : base(
            v => v.Kind == DateTimeKind.Utc ? v : v.ToUniversalTime(),
            v => DateTime.SpecifyKind(v, DateTimeKind.Utc)) { }
    }

    // Shared mapping of the document lines owned by a parent document.
    internal static void ConfigureDocumentLine<TOwner>(OwnedNavigationBuilder<TOwner, DocumentLine> l) where TOwner : class
    {
        // Lines are keyed by (DocumentId, LineNo), so two lines with the same LineNo in one
        // document clash on save.
        l.WithOwner().HasForeignKey(x => x.DocumentId);
        l.HasKey(x => new { x.DocumentId, x.LineNo });
        // LineNo must be assigned by the caller, since the database does not generate it.
        l.Property(x => x.LineNo).ValueGeneratedNever();
        l.Property(x => x.ProductCode).HasMaxLength(40);
        l.Property(x => x.ProductName).HasMaxLength(150);
        l.Property(x => x.Unit).HasMaxLength(30);
        // Calc is not stored.
        l.Ignore(x => x.Calc);
    }

    // True when a modified sale changes only the columns listed in InvoiceBuyerFields.
    internal static bool IsInvoiceBuyerUpdate(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry? e) =>
        e?.Entity is Lanverex.Domain.Sales.Sale && e.State == EntityState.Modified
        && e.Properties.Where(p => p.IsModified).All(p =>
            Lanverex.Domain.Sales.Sale.InvoiceBuyerFields.Contains(p.Metadata.Name));

    /// <summary>
    /// Any Entity-derived type gets Id as its key, with values set by the application.
    /// </summary>
    internal static void ConfigureEntityKey<T>(EntityTypeBuilder<T> e) where T : Entity
    {
        e.HasKey(x => x.Id);
        e.Property(x => x.Id).ValueGeneratedNever();
    }
}
