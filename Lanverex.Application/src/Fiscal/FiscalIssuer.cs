using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Modules;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Common;

namespace Lanverex.Application.Fiscal;

/// <summary>
/// Emite el documento electrónico de una venta o la nota sobre una venta electrónica, con la
/// numeración DIAN vigente de la caja, su sucursal o global.
/// </summary>
public sealed class FiscalIssuer(IDataStore data, IClock clock, IModuleGate modules, ReferenceData reference)
{
    /// <summary>Documento del «consumidor final» cuando la venta no identifica al comprador.</summary>
    public const string FinalConsumerDocument = "222222222222";

    public bool ModuleEnabled => modules.IsEnabled(ModuleKind.EInvoicing);

    /// <summary>¿Está activada la opción «Solo comprobante electrónico»?</summary>
    public async Task<bool> OnlyElectronicAsync(CancellationToken ct) =>
        ModuleEnabled && await data.AnyAsync(data.Query<EInvoiceSettings>().Where(s => s.OnlyElectronic), ct);

    /// <summary>Emite el documento de una venta: factura o POS electrónico según se pida factura,
    /// con la numeración ya reservada si es del mismo tipo.</summary>
    public async Task<ElectronicDocument?> IssueForSaleAsync(
        Sale sale, Customer customer, bool asInvoice, CancellationToken ct, Reservation? reserved = null)
    {
        var kind = SaleKind(customer, asInvoice);
        var doc = await CreateAsync(sale, kind, sale.RegisterId, PartyOf(customer), null, ct, reserved);
        // The sale is marked only after CreateAsync succeeds. A missing or mismatched range leaves
        // the sale unmarked.
        sale.MarkElectronic();
        return doc;
    }

    /// <summary>
    /// Aparta la numeración de un documento de venta antes de registrarla, tras revisar que los
    /// datos del comprador y del negocio que exige la DIAN estén completos.
    /// </summary>
    public async Task<Reservation?> ReserveForSaleAsync(
        Customer customer, bool asInvoice, Guid registerId, CancellationToken ct)
    {
        var kind = SaleKind(customer, asInvoice);
        // If no settings are stored, the defaults of a new EInvoiceSettings apply.
        var settings = await data.FirstOrDefaultAsync(data.Query<EInvoiceSettings>(), ct) ?? new EInvoiceSettings();
        var party = PartyOf(customer);
        var business = await reference.BusinessAsync(ct);
        // Problems are checked before reserving, so a sale the tax authority would reject never
        // uses up a consecutive.
        var missing = Problems(party, business, settings.Provider);
        if (missing.Count > 0)
            throw new AppException(
                AppErrorKind.Validation, "einvoice.precheck",
                "Antes de enviar a la DIAN corrija: " + string.Join(" ", missing) +
                " O desmarque «Factura electrónica» (F11) para entregar tiquete.");
        return await ReserveAsync(kind, registerId, ct);
    }

    /// <summary>
    /// Los pendientes que harían rechazar el documento: documento y nombre del comprador (salvo
    /// consumidor final) y, si el proveedor no es el simulador, los datos del negocio. Numerados y con
    /// mayúscula inicial.
    /// </summary>
    public static IReadOnlyList<string> Problems(Party buyer, BusinessProfile business, FiscalProvider provider)
    {
        var p = new List<string>();
        // The final-consumer document skips the buyer's document and name checks.
        if (buyer.Document != FinalConsumerDocument)
        {
            var type = (DocumentType)buyer.DocType;
            // Normalize is called only to validate the document. Its result is discarded and a
            // DomainException becomes a listed problem.
            try { CustomerDocuments.Normalize(type, buyer.Document); }
            catch (DomainException ex) { p.Add($"el documento de {buyer.Name} no es válido ({ex.Message.TrimEnd('.')}); corríjalo en la ficha del cliente (F3, editar)."); }
            if (string.IsNullOrWhiteSpace(buyer.Name)) p.Add("el cliente no tiene nombre o razón social.");
        }
        if (provider != FiscalProvider.Simulator)
        {
            // The business tax ID is only required for Taxxa. It counts as missing when it
            // has no digits at all.
            if (provider == FiscalProvider.Taxxa && TaxIds.Digits(business.TaxId).Length == 0)
                p.Add("falta el NIT del negocio en Configuración › Datos del negocio.");
            if (string.IsNullOrWhiteSpace(business.Email))
                p.Add("falta el correo del negocio en Configuración › Datos del negocio.");
            if (business.DepartmentCode is null || business.TownCode is null)
                p.Add("falta el departamento y el municipio del negocio en Configuración › Datos del negocio.");
        }
        // Every message is non-empty, so x[0] exists. For example, "el cliente no tiene…" as the
        // second problem becomes "2) El cliente no tiene…".
        return [.. p.Select((x, i) => $"{i + 1}) {char.ToUpperInvariant(x[0])}{x[1..]}")];
    }

    /// <summary>Aparta la numeración de la nota sobre una venta electrónica; null si la venta
    /// original no fue electrónica.</summary>
    public async Task<Reservation?> ReserveForReturnAsync(Guid originalSaleId, Guid registerId, CancellationToken ct)
    {
        var original = await data.FirstOrDefaultAsync(data.Query<ElectronicDocument>()
            .Where(d => d.SaleId == originalSaleId && (d.Kind == ElectronicDocumentKind.Invoice || d.Kind == ElectronicDocumentKind.PosEquivalent)), ct);
        // Without an electronic original no number is reserved, and the caller gets null.
        if (original is null) return null;   // venta no electrónica: no hay número que apartar
        // An invoice is reversed with a credit note and an electronic POS document with an
        // adjustment note.
        var kind = original.Kind == ElectronicDocumentKind.Invoice ? ElectronicDocumentKind.CreditNote : ElectronicDocumentKind.PosAdjustmentNote;
        return await ReserveAsync(kind, registerId, ct);
    }

    ElectronicDocumentKind SaleKind(Customer customer, bool asInvoice)
    {
        RequireModule();
        return asInvoice ? ElectronicDocumentKind.Invoice : ElectronicDocumentKind.PosEquivalent;
    }

    /// <summary>El número que tomaría el siguiente documento de venta, sin apartarlo; null sin
    /// módulo o sin rango vigente.</summary>
    public async Task<string?> PeekForSaleAsync(bool asInvoice, Guid registerId, CancellationToken ct)
    {
        if (!ModuleEnabled) return null;
        var (range, _, _) = await FindRangeAsync(
            asInvoice ? ElectronicDocumentKind.Invoice : ElectronicDocumentKind.PosEquivalent, registerId, ct);
        // This does not lock or take the number, so a later reservation can get a different one.
        return range is null ? null : $"{range.Prefix}{range.NextNumber}";
    }

    async Task<Reservation> ReserveAsync(ElectronicDocumentKind kind, Guid registerId, CancellationToken ct)
    {
        RequireModule();
        var (found, today, others) = await FindRangeAsync(kind, registerId, ct);
        var range = found ?? throw AppException.Conflict("einvoice.no_range", NoRangeMessage(kind, others));
        EnsureRangeMatches(range, kind);
        // Several registers can share a branch or global range, so the range is locked before Take
        // and the consecutive is drawn while the lock is held.
        await data.LockAsync(range, ct);
        return new Reservation(kind, range, range.Take(today));
    }

    /// <summary>La nota (crédito o de ajuste POS) sobre el documento electrónico de la venta
    /// original, con los datos de su comprador; null si la venta no fue electrónica.</summary>
    public async Task<ElectronicDocument?> IssueNoteForReturnAsync(
        Sale returnSale, Guid originalSaleId, CancellationToken ct, Reservation? reserved = null)
    {
        var original = await data.FirstOrDefaultAsync(data.Query<ElectronicDocument>()
            .Where(d => d.SaleId == originalSaleId && (d.Kind == ElectronicDocumentKind.Invoice || d.Kind == ElectronicDocumentKind.PosEquivalent)), ct);
        if (original is null) return null;   // venta no electrónica: sin documento
        // The module is only required once an electronic original exists. Returns of
        // non-electronic sales still work when the license lacks the module.
        RequireModule();
        var kind = original.Kind == ElectronicDocumentKind.Invoice ? ElectronicDocumentKind.CreditNote : ElectronicDocumentKind.PosAdjustmentNote;
        var party = new Party(original.CustomerDocType, original.CustomerDocument, original.CustomerName, original.CustomerEmail);
        var doc = await CreateAsync(returnSale, kind, returnSale.RegisterId, party, original.Id, ct, reserved);
        returnSale.MarkElectronic();
        return doc;
    }

    /// <summary>Emite la factura electrónica de una venta que aún no tiene documento electrónico.</summary>
    public async Task<ElectronicDocument> IssueInvoiceForInternalSaleAsync(Sale sale, Party customer, CancellationToken ct)
    {
        RequireModule();
        // Any electronic document for the sale blocks this, including a note.
        if (await data.AnyAsync(data.Query<ElectronicDocument>().Where(d => d.SaleId == sale.Id), ct))
            throw AppException.Conflict("einvoice.already", $"La venta {sale.Number} ya tiene documento electrónico.");
        return await CreateAsync(sale, ElectronicDocumentKind.Invoice, sale.RegisterId, customer, null, ct);
    }

    public static Party PartyOf(Customer c)
        => !c.IsFinalConsumer
            ? new Party((int)c.DocumentType, c.DocumentNumber, c.Name, c.Email)
            : new Party(13, FinalConsumerDocument, "CONSUMIDOR FINAL", null);

    async Task<ElectronicDocument> CreateAsync(
        Sale sale, ElectronicDocumentKind kind, Guid registerId, Party party, Guid? reference2,
        CancellationToken ct, Reservation? reserved = null)
    {
        var settings = await data.FirstOrDefaultAsync(data.Query<EInvoiceSettings>(), ct) ?? new EInvoiceSettings();
        // Un consecutivo ya reservado del mismo tipo es el número del documento; si no, se reserva aquí.
        var rsv = reserved?.Kind == kind ? reserved : await ReserveAsync(kind, registerId, ct)!;
        // This is checked again because a reservation passed in by the caller is used as is.
        EnsureRangeMatches(rsv.Range, kind);
        var doc = new ElectronicDocument(sale.Id, kind, rsv.Range, rsv.Consecutive, clock.UtcNow,
            settings.Environment, settings.Provider, party.DocType, party.Document, party.Name, party.Email, reference2);
        data.Add(doc);
        return doc;
    }

    void RequireModule()
    {
        if (!ModuleEnabled)
            throw AppException.Forbidden("einvoice.module", "La licencia no incluye facturación electrónica. Solicítela a su distribuidor.");
    }

    /// <summary>
    /// The last arm covers the adjustment note and any kind not listed.
    /// </summary>
    public static string KindLabel(ElectronicDocumentKind kind) => kind switch
    {
        ElectronicDocumentKind.Invoice => "factura electrónica",
        ElectronicDocumentKind.PosEquivalent => "documento POS electrónico",
        ElectronicDocumentKind.CreditNote => "nota crédito",
        _ => "nota de ajuste POS",
    };

    /// <summary>Un consecutivo apartado de un rango de numeración para un tipo de documento.</summary>
    public sealed record Reservation(ElectronicDocumentKind Kind, NumberingRange Range, long Consecutive)
    { public string Number => $"{Range.Prefix}{Consecutive}"; }

    /// <summary>El comprador que figura en el documento electrónico.</summary>
    public sealed record Party(int DocType, string Document, string Name, string? Email);

    public static string NoRangeMessage(ElectronicDocumentKind kind, IReadOnlyList<ElectronicDocumentKind> others)
    {
        var msg = "No hay un rango de numeración DIAN vigente para " + KindLabel(kind) + ".";
        if (kind is ElectronicDocumentKind.Invoice or ElectronicDocumentKind.PosEquivalent)
        {
            var other = others.FirstOrDefault(o => o is ElectronicDocumentKind.Invoice or ElectronicDocumentKind.PosEquivalent);
            if (other != default)
                msg += $" El rango de {KindLabel(other)} no sirve para {KindLabel(kind)}: la DIAN lo rechazaría. Emita {KindLabel(other)} o registre el rango de {KindLabel(kind)}";
            else
                msg += " Regístrelo";
        }
        else msg += " Regístrelo";
        return msg + " en Configuración › Facturación electrónica.";
    }

    public static void EnsureRangeMatches(NumberingRange range, ElectronicDocumentKind kind)
    {
        if (range.Kind != kind)
            throw AppException.Conflict("einvoice.range_kind",
                $"El rango {range.Prefix} es de {KindLabel(range.Kind)} y no sirve para {KindLabel(kind)}: la DIAN lo rechazaría.");
        // An invoice range needs a technical key. Without one it is rejected as an invoice range,
        // even if its kind says invoice.
        if (kind == ElectronicDocumentKind.Invoice && string.IsNullOrWhiteSpace(range.TechnicalKey))
            throw AppException.Conflict("einvoice.range_kind",
                $"El rango {range.Prefix} no tiene clave técnica: en la DIAN es de POS electrónico, no de factura. Corrija su tipo en Configuración › Facturación electrónica.");
    }

    /// <summary>El rango vigente del tipo pedido que sirve a la caja: el de la caja primero, luego
    /// el de su sucursal, luego el global, y entre iguales el que vence antes. Sin él, los otros
    /// tipos que sí tienen rango vigente para la caja.</summary>
    async Task<(NumberingRange? Range, DateOnly Today, IReadOnlyList<ElectronicDocumentKind> FromOtherKinds)> FindRangeAsync(
        ElectronicDocumentKind kind, Guid registerId, CancellationToken ct)
    {
        var business = await reference.BusinessAsync(ct);
        // Today is the business's local date, not the UTC date, so a range's validity turns over
        // at local midnight.
        var today = DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, business.TimeZoneId));
        var ranges = await data.ListAsync(data.Query<NumberingRange>().Where(r => r.IsActive), ct);
        var branchId = (await reference.RegisterAsync(registerId, ct)).BranchId;
        // && binds tighter than ||, so a range serves this register if it is assigned to it, or if
        // it has no register and is either global or on this register's branch. A range assigned
        // to another register never serves.
        bool Serves(NumberingRange r) => r.RegisterId == registerId
            || r.RegisterId is null && (r.BranchId is null || r.BranchId == branchId);
        NumberingRange? best = ranges
            .Where(r => r.Kind == kind && r.IsUsable(today) && Serves(r))
            .OrderBy(r => r.RegisterId == registerId ? 0 : r.BranchId == branchId ? 1 : 2)
            .ThenBy(r => r.ValidTo)
            .FirstOrDefault();
        // Other kinds are only collected when nothing was found. NoRangeMessage uses them to say
        // that the user is trying a kind for which only another range exists.
        List<ElectronicDocumentKind> pool = best is null
            ? [.. ranges.Where(r => r.Kind != kind && r.IsUsable(today) && Serves(r)).Select(r => r.Kind).Distinct()]
            : [];
        return (best, today, pool);
    }
}
