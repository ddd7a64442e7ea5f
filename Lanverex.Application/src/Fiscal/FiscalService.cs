using Microsoft.Extensions.Logging;
using Lanverex.Application.Abstractions;
using Lanverex.Application.Retail;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Customers;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Fiscal;

/// <summary>
/// Control de la facturación electrónica: configuración, rangos, documentos,
/// transmisión, correo con PDF+XML y cola de reintentos. Habla con un
/// proveedor por <see cref="IFiscalProvider"/> y emite el documento
/// con <see cref="FiscalIssuer"/>.
/// </summary>
public sealed partial class FiscalService(
    IDataStore data, IUnitOfWork uow, IClock clock, IAuditLog audit,
    ISecretProtector secrets, IEnumerable<IFiscalProvider> providers,
    FiscalIssuer issuer, ReferenceData reference, PrintService print,
    IDocumentRenderer renderer, MessagingService messaging,
    ITransactionRunner tx, ILogger<FiscalService> logger, ITrainingMode training)
{
    public const int RangeWarnPercent = 10;
    public const int RangeWarnDays = 30;
    public const string LiquorTaxCode = "32";

    /// <summary>
    /// Cuánto espera el cajero a que el documento quede validado. Si no
    /// llega a tiempo el documento sigue en cola y la venta no se detiene.
    /// </summary>
    public static readonly TimeSpan CheckoutWait = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Tiempo máximo para buscar en el proveedor los datos de quien compra.
    /// </summary>
    public static readonly TimeSpan PartyLookupWait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan SendLease = TimeSpan.FromMinutes(5);

    public async Task<EInvoiceStatusDto> GetStatusAsync(Guid? registerId, CancellationToken ct = default)
    {
        var settings = await SettingsAsync(ct);
        var today = await TodayAsync(ct);
        var ranges = await data.ListAsync(data.Query<NumberingRange>().Where(r => r.IsActive), ct);
        Guid? branchId = null;
        if (registerId is { } regId)
        {
            branchId = (await data.FirstOrDefaultAsync(data.Query<CashRegister>().Where(c => c.Id == regId), ct))?.BranchId;
        }
        // With no register, any usable range counts. With a register, a range counts if it is
        // bound to that register, or if it has no register and either has no branch or belongs to
        // the register's branch.
        bool has(ElectronicDocumentKind kind) => ranges.Any(r => r.Kind == kind && r.IsUsable(today)
            && (registerId is null || r.RegisterId == registerId
                || (r.RegisterId is null && (r.BranchId is null || r.BranchId == branchId))));
        // Sent (awaiting the provider's answer) counts as pending here. Only Pending counts toward the 24-hour warning below.
        int pending = await data.CountAsync(data.Query<ElectronicDocument>()
            .Where(d => d.Status == ElectronicStatus.Pending || d.Status == ElectronicStatus.Sent), ct);
        int rejected = await data.CountAsync(data.Query<ElectronicDocument>()
            .Where(d => d.Status == ElectronicStatus.Rejected), ct);
        // Rangos que están por agotarse o por vencer
        var warnings = ranges.Select(r => RangeWarning(r, today)).Where(w => w is not null).Select(w => w!).ToList();
        if (rejected > 0)
            warnings.Add($"{rejected} documento(s) rechazado(s) por la DIAN: corríjalos en Ventas › Documentos electrónicos.");
        int stale = await data.CountAsync(data.Query<ElectronicDocument>()
            .Where(d => d.Status == ElectronicStatus.Pending && d.IssuedUtc < clock.UtcNow.AddHours(-24)), ct);
        if (stale > 0)
            warnings.Add($"{stale} documento(s) llevan más de 24 horas sin transmitirse. Revise la conexión con el proveedor.");
        var business = await reference.BusinessAsync(ct);
        // Only the first unmet condition is shown, and a null message is what marks the module as
        // ready. Either a POS electronic range or an invoice range is enough to pass the last
        // check.
        var launch = !issuer.ModuleEnabled ? "La licencia no incluye facturación electrónica."
            : settings.Provider == FiscalProvider.Taxxa && !settings.HasSecret ? "Faltan las credenciales del proveedor tecnológico."
            : settings.Provider == FiscalProvider.TaxxaDemo && !DemoAvailable ? "El modo demo de Taxxa no está disponible en este servidor."
            : settings.Provider == FiscalProvider.Taxxa && Domain.Common.TaxIds.Digits(business.TaxId).Length == 0 ? "Complete el NIT del negocio en Configuración › Datos del negocio."
            : settings.Provider != FiscalProvider.Simulator && string.IsNullOrWhiteSpace(business.Email) ? "Complete el correo del negocio en Configuración › Datos del negocio."
            : !has(ElectronicDocumentKind.PosEquivalent) && !has(ElectronicDocumentKind.Invoice) ? "No hay rangos de numeración DIAN vigentes."
            : null;
        // Missing department or town only warns; it does not block readiness.
        if (settings.Provider != FiscalProvider.Simulator && (business.DepartmentCode is null || business.TownCode is null))
            warnings.Add("Elija el departamento y el municipio del negocio en Configuración › Datos del negocio.");
        // False whenever no register is given.
        bool defaultDian = registerId is { } rid && await data.AnyAsync(
            data.Query<CashRegister>().Where(r => r.Id == rid && r.SendToDianByDefault), ct);
        return new EInvoiceStatusDto(
            issuer.ModuleEnabled, launch is null, (EProvider)settings.Provider, (EEnvironment)settings.Environment, launch,
            has(ElectronicDocumentKind.PosEquivalent), has(ElectronicDocumentKind.Invoice),
            pending, rejected, warnings, defaultDian, settings.OnlyElectronic);
    }

    public async Task<EInvoiceSettingsDto> GetSettingsAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("einvoice.manage");
        return ToDto(await SettingsAsync(ct));
    }

    public async Task<EInvoiceSettingsDto> SaveSettingsAsync(Actor actor, SaveEInvoiceSettingsRequest r, CancellationToken ct = default)
    {
        actor.Require("einvoice.manage");
        RequireModule();
        var settings = await SettingsAsync(ct);
        // El simulador es para pruebas; no sale a producción por accidente.
        if (r.Environment == EEnvironment.Production && r.Provider == EProvider.Simulator)
            throw new AppException(AppErrorKind.Validation, "einvoice.simulator_production", "El simulador solo funciona en ambiente de pruebas.");
        // El modo demo siempre queda en prueba para que no pueda ir a la DIAN
        // por equivocación.
        if (r.Provider == EProvider.TaxxaDemo && !DemoAvailable)
            throw AppException.Conflict("einvoice.demo", "El modo demo de Taxxa no está disponible en este servidor.");
        // The demo check comes first; then the environment is forced to test, whatever was sent.
        if (r.Provider == EProvider.TaxxaDemo)
            r = r with { Environment = EEnvironment.Test };
        settings.Update((FiscalProvider)r.Provider, (FiscalEnvironment)r.Environment, r.Username, r.ProviderKey, r.Endpoint, r.AutoEmail, r.OnlyElectronic);
        settings.SetEmailSender((EInvoiceEmailSender)r.EmailSender);
        // A null secret keeps the stored one, an empty secret clears it, and any other value is
        // stored protected.
        if (r.Secret is not null)
            settings.SetSecret(r.Secret.Length == 0 ? null : secrets.Protect(r.Secret));
        audit.Add(new AuditEntry(clock.UtcNow, "einvoice.settings", actor.UserId, null, actor.Terminal,
            $"Proveedor {r.Provider}, ambiente {(r.Environment == EEnvironment.Production ? "producción" : "pruebas")}"
            + (r.OnlyElectronic ? ", solo facturas electrónicas" : "")
            + (r.AutoEmail ? ", correo al cliente por " + (r.EmailSender == EEmailSender.Provider ? "el proveedor" : "Lanverex") : ", sin correo automático")));
        await uow.SaveChangesAsync(ct);
        return ToDto(settings);
    }

    public async Task<EInvoiceTestResultDto> TestConnectionAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("einvoice.manage");
        RequireModule();
        var settings = await SettingsAsync(ct);
        var result = await Provider(settings).TestConnectionAsync(Credentials(settings), ct);
        return new EInvoiceTestResultDto(result.Outcome == FiscalOutcome.Accepted, result.Message ?? result.ErrorText);
    }

    public async Task<FiscalPartyInfo?> LookupPartyAsync(CustomerDocType docType, string document, CancellationToken ct = default)
    {
        // Only ASCII letters and digits are kept, in upper case, so "12.345-6a" becomes "123456A".
        // A null document ends up empty and is rejected by the length check.
        string doc = new string((document ?? string.Empty).Where(char.IsAsciiLetterOrDigit).ToArray()).ToUpperInvariant();
        if (!issuer.ModuleEnabled || doc.Length < 5) return null;
        var settings = await SettingsAsync(ct);
        if (settings.Provider == FiscalProvider.Taxxa && !settings.HasSecret) return null;
        // FirstOrDefault rather than Provider(), because lookup is optional and must not throw
        // when the provider is missing.
        var provider = providers.FirstOrDefault(p => p.Kind == settings.Provider);
        if (provider is null) return null;
        // El buscador espera poco: si el proveedor tarda, el cajero escribe
        // los datos a mano.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(PartyLookupWait);
        try
        {
            var party = await provider.LookupPartyAsync((int)docType, doc, Credentials(settings), timeout.Token);
            // A party with a null or empty name is treated as not found.
            return party is { Name.Length: > 0 } ? party : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public async Task SetRegisterDefaultAsync(Actor actor, Guid registerId, bool sendToDian, CancellationToken ct = default)
    {
        actor.Require("einvoice.manage");
        RequireModule();
        var register = await data.FirstOrDefaultAsync(
            data.Query<CashRegister>().Where(r => r.Id == registerId), ct)
            ?? throw AppException.NotFound("register.not_found", "Caja no encontrada.");
        register.SetSendToDianByDefault(sendToDian);
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>
    /// Las acciones que configuran, numeran o transmiten documentos exigen
    /// que la licencia incluya el módulo.
    /// </summary>
    private void RequireModule()
    {
        if (!issuer.ModuleEnabled)
            throw AppException.Forbidden("einvoice.module",
                "Su licencia no incluye facturación electrónica. Pídale a su distribuidor que la active (en una demo también se puede habilitar para probarla).");
    }

    public async Task<IReadOnlyList<ProviderResolutionDto>> GetProviderResolutionsAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("einvoice.manage");
        RequireModule();
        var settings = await SettingsAsync(ct);
        var fetched = await Provider(settings).GetResolutionsAsync(Credentials(settings), ct);
        // Marcamos cuáles ya están cargados para no duplicarlos.
        var loaded = await data.ListAsync(data.Query<NumberingRange>().Where(r => r.DeletedUtc == null)
            .Select(r => new { r.Prefix, r.FromNumber }), ct);
        return fetched.Select(f => new ProviderResolutionDto(
            (EDocKind)KindOf(f), f.Prefix, f.ResolutionNumber, f.ValidFrom, f.ValidTo,
            f.From, f.To, f.Current, f.TechnicalKey,
            loaded.Any(l => l.Prefix == f.Prefix && l.FromNumber == f.From))).ToList();
    }

    /// <summary>
    /// A resolution without a technical key is taken as a POS electronic document. This matches
    /// SaveRangeAsync, which requires the key for invoices.
    /// </summary>
    public static ElectronicDocumentKind KindOf(FiscalResolution resolution)
        => string.IsNullOrWhiteSpace(resolution.TechnicalKey)
            ? ElectronicDocumentKind.PosEquivalent : ElectronicDocumentKind.Invoice;

    public async Task<IReadOnlyList<NumberingRangeDto>> GetRangesAsync(CancellationToken ct = default)
    {
        var ranges = await data.ListAsync(
            data.Query<NumberingRange>().Where(r => r.DeletedUtc == null)
                .OrderBy(r => r.Kind).ThenByDescending(r => r.ValidTo), ct);
        var registers = (await data.ListAsync(data.Query<CashRegister>(), ct))
            .ToDictionary(r => r.Id, r => r.Name);
        var branches = (await data.ListAsync(data.Query<Branch>(), ct))
            .ToDictionary(b => b.Id, b => b.Name);
        var today = await TodayAsync(ct);
        return ranges.Select(r => new NumberingRangeDto(
            r.Id, (EDocKind)r.Kind, r.Prefix, r.FromNumber, r.ToNumber, r.NextNumber, r.Remaining,
            r.ResolutionNumber, r.ResolutionDate, r.ValidFrom, r.ValidTo, r.TechnicalKey,
            r.RegisterId, r.RegisterId is { } rr ? registers.GetValueOrDefault(rr) : null,
            r.IsActive, r.IsUsable(today), RangeWarning(r, today),
            r.BranchId, r.BranchId is { } b ? branches.GetValueOrDefault(b) : null)).ToList();
    }

    /// <summary>
    /// At most one message per range, in priority order: expired, exhausted, low on numbers, close
    /// to expiry.
    /// </summary>
    private static string? RangeWarning(NumberingRange r, DateOnly today)
    {
        if (!r.IsActive) return null;
        var kind = FiscalIssuer.KindLabel(r.Kind);
        if (today > r.ValidTo) return $"El rango de {kind} {r.Prefix} venció el {r.ValidTo:dd/MM/yyyy}.";
        if (r.Remaining == 0) return $"El rango de {kind} {r.Prefix} se agotó.";
        // Integer form of "less than 10 % left", with no division rounding. With Total 1000,
        // Remaining 99 gives 9900 < 10000 and warns; Remaining 100 gives 10000 and does not.
        if (r.Remaining * 100 < r.Total * RangeWarnPercent)
            return $"Al rango de {kind} {r.Prefix} le quedan {r.Remaining:N0} números.";
        // The comparison is inclusive, so a range that ends today (0 days) or in exactly 30 days
        // warns.
        if ((r.ValidTo.DayNumber - today.DayNumber) <= RangeWarnDays)
            return $"El rango de {kind} {r.Prefix} vence el {r.ValidTo:dd/MM/yyyy}.";
        return null;
    }

    public async Task<NumberingRangeDto> SaveRangeAsync(Actor actor, Guid? id, SaveNumberingRangeRequest r, CancellationToken ct = default)
    {
        actor.Require("einvoice.manage");
        RequireModule();
        if (r.Kind == EDocKind.Invoice && string.IsNullOrWhiteSpace(r.TechnicalKey))
            throw new AppException(AppErrorKind.Validation, "range.technical_key", "Los rangos de factura necesitan la clave técnica que entrega la DIAN.");
        NumberingRange range;
        if (id is null)
        {
            range = new NumberingRange((ElectronicDocumentKind)r.Kind, r.Prefix, r.From, r.To, r.ResolutionNumber, r.ResolutionDate,
                r.ValidFrom, r.ValidTo, r.TechnicalKey, r.RegisterId);
            // The constructor takes no active flag, so a range created inactive is switched off
            // through Update with the same values.
            if (!r.IsActive) range.Update(r.Prefix, r.From, r.To, r.ResolutionNumber, r.ResolutionDate,
                r.ValidFrom, r.ValidTo, r.TechnicalKey, r.RegisterId, false);
            data.Add(range);
        }
        else
        {
            range = await data.FirstOrDefaultAsync(data.Query<NumberingRange>().Where(x => x.Id == id), ct)
                ?? throw AppException.NotFound("range.not_found", "Rango no encontrado.");
            range.Update(r.Prefix, r.From, r.To, r.ResolutionNumber, r.ResolutionDate,
                r.ValidFrom, r.ValidTo, r.TechnicalKey, r.RegisterId, r.IsActive);
            range.ChangeKind((ElectronicDocumentKind)r.Kind);
        }
        range.SetBranch(r.BranchId);
        // El siguiente consecutivo solo se toca si se indicó otro.
        if (r.Next is { } next && next != range.NextNumber) range.AdvanceTo(next);
        var prefix = range.Prefix;
        // Bounds are inclusive on both ends, so 1–100 and 100–200 with the same kind and prefix
        // conflict. The throw comes before SaveChangesAsync, so the edits above are not saved.
        bool overlap = await data.AnyAsync(data.Query<NumberingRange>().Where(x =>
            x.Id != range.Id && x.Kind == range.Kind && x.Prefix == prefix && x.IsActive
            && x.FromNumber <= range.ToNumber && x.ToNumber >= range.FromNumber), ct);
        if (overlap) throw AppException.Conflict("range.overlap", "El rango se cruza con otro rango activo del mismo prefijo.");
        audit.Add(new AuditEntry(clock.UtcNow, "einvoice.range", actor.UserId, null, actor.Terminal,
            $"{range.Kind} {range.Prefix} {range.FromNumber}-{range.ToNumber} resolución {range.ResolutionNumber}"));
        await uow.SaveChangesAsync(ct);
        // Reloaded through GetRangesAsync so the returned row carries the register and branch
        // names and the warning, built the same way as in the list.
        return (await GetRangesAsync(ct)).First(x => x.Id == range.Id);
    }

    public async Task<ElectronicDocumentDto?> GetForSaleAsync(Guid saleId, CancellationToken ct = default)
    {
        var doc = await data.FirstOrDefaultAsync(data.Query<ElectronicDocument>().Where(d => d.SaleId == saleId), ct);
        return doc is null ? null : (await ToDtosAsync([doc], ct))[0];
    }

    public async Task<PagedResult<ElectronicDocumentDto>> GetDocumentsAsync(ElectronicDocumentsQuery query, CancellationToken ct = default)
    {
        var business = await reference.BusinessAsync(ct);
        var q = data.Query<ElectronicDocument>();
        // The contract and domain enums are matched by numeric value, so both must keep the same
        // numbers.
        if (query.Status is { } st) q = q.Where(d => (int)d.Status == (int)(ElectronicStatus)st);
        if (query.Kind is { } k) q = q.Where(d => (int)d.Kind == (int)(ElectronicDocumentKind)k);
        if (query.From is { } from) { var f = clock.LocalToUtc(from.ToDateTime(TimeOnly.MinValue), business.TimeZoneId); q = q.Where(d => d.IssuedUtc >= f); }
        // The To date is inclusive: the filter stops at the business's local midnight that starts
        // the next day.
        if (query.To is { } to) { var t = clock.LocalToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), business.TimeZoneId); q = q.Where(d => d.IssuedUtc < t); }
        if (!string.IsNullOrWhiteSpace(query.Search))
        {
            var s = query.Search.Trim().ToUpperInvariant();
            // Number and name match anywhere; the buyer document matches only from its start.
            q = q.Where(d => d.Number.Contains(s) || d.CustomerName.Contains(s) || d.CustomerDocument.StartsWith(s));
        }
        // The total is counted before paging. Skip below zero becomes 0, and Take is kept between
        // 1 and 200.
        int total = await data.CountAsync(q, ct);
        var docs = await data.ListAsync(q.OrderByDescending(d => d.IssuedUtc)
            .Skip(Math.Max(0, query.Skip)).Take(Math.Clamp(query.Take, 1, 200)), ct);
        return new PagedResult<ElectronicDocumentDto>(await ToDtosAsync(docs, ct), total);
    }

    /// <summary>
    /// Vuelve a enviar un documento, con los datos del comprador corregidos
    /// si el operador los indicó.
    /// </summary>
    public async Task<ElectronicDocumentDto> RetryAsync(Actor actor, Guid documentId, EInvoiceCustomerInput? corrected, CancellationToken ct = default)
    {
        actor.Require("einvoice.manage");
        var doc = await RequireAsync(documentId, ct);
        // Without corrections the same buyer data is passed back, so Retry still resets the
        // document for a new attempt.
        if (corrected is not null)
        {
            Validate(corrected);
            doc.Retry((int)corrected.DocType, CustomerDocuments.Normalize((DocumentType)corrected.DocType, corrected.Document),
                Names.Upper(corrected.Name), corrected.Email, clock.UtcNow);
        }
        else
        {
            doc.Retry(doc.CustomerDocType, doc.CustomerDocument, doc.CustomerName, doc.CustomerEmail, clock.UtcNow);
        }
        audit.Add(new AuditEntry(clock.UtcNow, "einvoice.retry", actor.UserId, null, actor.Terminal, doc.Number));
        await uow.SaveChangesAsync(ct);
        await TransmitAsync(doc.Id, CheckoutWait, ct);
        // The document belongs to that sale, so the lookup finds one.
        return (await GetForSaleAsync(doc.SaleId, ct))!;
    }

    public async Task<EInvoiceRenumberInfoDto> GetRenumberInfoAsync(Guid documentId, CancellationToken ct = default)
    {
        var doc = await RequireAsync(documentId, ct);
        var range = await RenumberRangeAsync(doc, ct);
        return new EInvoiceRenumberInfoDto(doc.Number, range.Prefix, range.NextNumber, range.ToNumber);
    }

    /// <summary>
    /// Le da un número nuevo del mismo rango a un documento rechazado y lo
    /// vuelve a transmitir.
    /// </summary>
    public async Task<ElectronicDocumentDto> RenumberAsync(Actor actor, Guid documentId, RenumberEInvoiceRequest r, CancellationToken ct = default)
    {
        actor.Require("einvoice.manage");
        var doc = await RequireAsync(documentId, ct);
        if (doc.Status != ElectronicStatus.Rejected)
            throw AppException.Conflict("einvoice.renumber_status", "Solo se cambia el número de un documento rechazado por la DIAN.");
        var range = await RenumberRangeAsync(doc, ct);
        // Lock the range before NextNumber is read and taken, so two renumbers running at once
        // cannot take the same consecutive.
        await data.LockAsync(range, ct);
        var now = clock.UtcNow;
        var business = await reference.BusinessAsync(ct);
        var today = DateOnly.FromDateTime(clock.ToLocal(now, business.TimeZoneId));
        if (r.Number is { } wanted)
        {
            // With a range 1–500 and NextNumber 120, asking for 119 or 501 is refused. Any number
            // from 120 to 500 advances the range first.
            if (wanted < range.NextNumber)
                throw new AppException(AppErrorKind.Validation, "einvoice.renumber_back",
                    $"Use {range.Prefix}{range.NextNumber} o uno mayor: los anteriores ya los usó Lanverex.");
            if (wanted > range.ToNumber)
                throw new AppException(AppErrorKind.Validation, "einvoice.renumber_out",
                    $"El rango llega hasta {range.Prefix}{range.ToNumber}.");
            range.AdvanceTo(wanted);
        }
        string old = doc.Number;
        long consecutive = range.Take(today);
        string number = $"{range.Prefix}{consecutive}";
        // The number is checked against every document of the same kind, not only those of this
        // range.
        if (await data.AnyAsync(data.Query<ElectronicDocument>().Where(d => d.Kind == doc.Kind && d.Number == number), ct))
            throw AppException.Conflict("einvoice.renumber_used", "El número " + number + " ya lo tiene otro documento. Use uno mayor.");
        doc.Renumber(range, consecutive, clock.UtcNow);
        var sale = await data.FirstOrDefaultAsync(data.Query<Sale>().Where(s => s.Id == doc.SaleId), ct);
        // The sale keeps its own number unless it was showing the old electronic number.
        if (sale is not null && sale.Number == old)
            sale.ChangeElectronicNumber(number);
        audit.Add(new AuditEntry(clock.UtcNow, "einvoice.renumber", actor.UserId, null, actor.Terminal, old + " → " + number));
        // Changes are saved before transmitting because the transmission loads the document again
        // by id.
        await uow.SaveChangesAsync(ct);
        await TransmitAsync(doc.Id, CheckoutWait, ct);
        return (await GetForSaleAsync(doc.SaleId, ct))!;
    }

    private async Task<NumberingRange> RenumberRangeAsync(ElectronicDocument doc, CancellationToken ct)
        => await data.FirstOrDefaultAsync(data.Query<NumberingRange>().Where(x => x.Id == doc.RangeId), ct)
            ?? throw AppException.NotFound("einvoice.range", "No se encontró el rango de numeración del documento.");

    // ---- Acciones de la pantalla comercial ----------------------------------------------

    /// <summary>
    /// Convierte una venta ya registrada en factura electrónica con la
    /// resolución DIAN. El comprador lo indica el operador: lo escribe (y se
    /// crea si aún no existe) o lo elige; si no, queda el cliente de la venta.
    /// </summary>
    public async Task<ElectronicDocumentDto> ConvertToInvoiceAsync(Actor actor, Guid saleId, ConvertToInvoiceRequest r, CancellationToken ct = default)
    {
        actor.Require("einvoice.choose");
        var sale = await data.FirstOrDefaultAsync(data.Query<Sale>().Where(s => s.Id == saleId), ct)
            ?? throw AppException.NotFound("sale.not_found", "Venta no encontrada.");
        if (sale.Kind != SaleKind.Sale)
            throw AppException.Conflict("einvoice.return",
                "Una devolución no se convierte en factura.");

        // Quién recibe la factura.
        Customer receiver;
        var typed = r.Customer;
        // The typed buyer is looked up by type and normalized number. If missing, it is created
        // and saved with the conversion; an existing customer keeps its stored name and email.
        if (typed is not null)
        {
            Validate(typed);
            var type = (DocumentType)typed.DocType;
            var number = CustomerDocuments.Normalize(type, typed.Document);
            var found = await data.FirstOrDefaultAsync(data.Query<Customer>()
                .Where(c => c.DocumentType == type && c.DocumentNumber == number), ct);
            if (found is null)
            {
                found = new Customer(type, number, Names.Upper(typed.Name), typed.Email, null, null);
                data.Add(found);
            }
            receiver = found;
        }
        else
        {
            var cid = r.CustomerId ?? sale.CustomerId;
            receiver = await data.FirstOrDefaultAsync(data.Query<Customer>().Where(c => c.Id == cid), ct)
                ?? throw AppException.NotFound("customer.not_found", "Cliente no encontrado.");
        }

        var party = FiscalIssuer.PartyOf(receiver);
        // Lo que falta se le dice al operador antes de enviar a la DIAN.
        var problems = FiscalIssuer.Problems(party, await reference.BusinessAsync(ct),
            (await SettingsAsync(ct)).Provider);
        // The checks run before the sale is touched, so a refusal changes nothing.
        if (problems.Count > 0)
            throw new AppException(AppErrorKind.Validation, "einvoice.precheck",
                "Antes de enviar a la DIAN corrija: " + string.Join(" ", problems));
        // Si la venta quedó atada a quien la pagó (crédito, anticipo o puntos),
        // la factura no puede salir a nombre de otro.
        if (receiver.Id != sale.CustomerId)
        {
            // Credit, customer balance or points earned on the sale bind the invoice to the paying
            // customer.
            bool tied = sale.Payments.Any(p => p.Method is PaymentMethod.Credit or PaymentMethod.CustomerBalance)
                || await data.AnyAsync(data.Query<LoyaltyMovement>().Where(m => m.SaleId == sale.Id), ct);
            if (tied)
                throw AppException.Conflict("einvoice.buyer_tied",
                    $"La venta {sale.Number} quedó a cargo de {sale.CustomerName} (crédito, anticipo o puntos); la factura debe salir a su nombre.");
            sale.InvoiceTo(receiver.Id, receiver.Name, receiver.DocumentNumber);
        }

        var doc = await issuer.IssueInvoiceForInternalSaleAsync(sale, party, ct);
        audit.Add(new AuditEntry(clock.UtcNow, "einvoice.convert", actor.UserId, null, actor.Terminal,
            $"{sale.Number} → {doc.Number}"));
        await uow.SaveChangesAsync(ct);
        await TransmitAsync(doc.Id, CheckoutWait, ct);
        return (await GetForSaleAsync(sale.Id, ct))!;
    }

    private static void Validate(EInvoiceCustomerInput c)
    {
        if (string.IsNullOrWhiteSpace(c.Document) || string.IsNullOrWhiteSpace(c.Name))
            throw new AppException(AppErrorKind.Validation, "einvoice.customer",
                "El comprador necesita documento y nombre o razón social.");
        // The normalized value is discarded here; callers normalize again when they store the
        // buyer.
        CustomerDocuments.Normalize((DocumentType)c.DocType, c.Document);
    }

    /// <summary>Si el proveedor se encarga del correo, no se mezcla con el de Lanverex.</summary>
    public static bool ProviderSendsEmail(EInvoiceSettings settings, ElectronicDocument doc)
        => settings.AutoEmail && settings.EmailSender == EInvoiceEmailSender.Provider
            && doc.Provider != FiscalProvider.Simulator && doc.CustomerEmail is not null;

    private Task<bool> TryReserveAsync(Guid documentId, CancellationToken ct)
        => tx.RunAsync(async () =>
        {
            var doc = await RequireAsync(documentId, ct);
            // The row lock plus the status check inside one transaction lets only one sender hold
            // the lease. An accepted document is never reserved again, and nothing is saved when
            // the reservation fails.
            await data.LockAsync(doc, ct);
            if (doc.Status == ElectronicStatus.Accepted || !doc.TryStartSending(clock.UtcNow, SendLease))
                return false;
            await uow.SaveChangesAsync(ct);
            return true;
        }, ct);

    /// <summary>
    /// Transmite un documento y registra lo que dijo el proveedor: aceptado, recibido, rechazado o
    /// sin conexión. Espera como máximo <paramref name="wait"/>; si el proveedor no contesta a
    /// tiempo, el documento sigue en la cola y la venta no se detiene.
    /// </summary>
    private async Task TransmitAsync(Guid documentId, TimeSpan wait, CancellationToken ct)
    {
        if (!await TryReserveAsync(documentId, ct)) return;
        var doc = await RequireAsync(documentId, ct);
        // Una nota sale después de que la DIAN acepte el documento que corrige.
        if (doc.ReferenceDocumentId is { } originalId
            && await data.FirstOrDefaultAsync(data.Query<ElectronicDocument>().Where(d => d.Id == originalId), ct)
                is { Status: not ElectronicStatus.Accepted })
        {
            doc.WaitForOriginal("Espera a que la DIAN acepte el documento original.", clock.UtcNow);
            await uow.SaveChangesAsync(ct);
            return;
        }

        var settings = await SettingsAsync(ct);
        var providerEmail = ProviderSendsEmail(settings, doc);
        doc.SetProviderEmail(providerEmail);
        var payload = await BuildAsync(doc, ct) with { SendEmail = providerEmail };
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(wait);
        var exchanges = FiscalExchanges.Begin();
        FiscalResult result;
        try
        {
            var provider = Provider(settings, doc.Provider);
            // Uno ya enviado se consulta; no se vuelve a mandar.
            result = doc.Status == ElectronicStatus.Sent
                ? await provider.GetStatusAsync(payload, Credentials(settings), deadline.Token)
                : await provider.SubmitAsync(payload, Credentials(settings), deadline.Token);
        }
        // Se acabó la espera: el vale del envío vence y la cola lo retoma.
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return; }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            result = new FiscalResult(FiscalOutcome.Unreachable, Message: error.Message);
        }
        finally { FiscalExchanges.End(); }

        var now = clock.UtcNow;
        string outcome;
        switch (result.Outcome)
        {
            case FiscalOutcome.Accepted:
                doc.MarkAccepted(result.Cufe, result.QrData, result.ProviderReference, now);
                if (providerEmail) doc.MarkEmailed(now, EInvoiceEmailSender.Provider);
                outcome = "Aceptada por la DIAN";
                break;
            case FiscalOutcome.Received:
                doc.MarkSent(result.ProviderReference, now);
                outcome = "Recibida, en validación";
                break;
            case FiscalOutcome.Rejected:
                doc.MarkRejected(result.ErrorText, now);
                outcome = "Rechazada: " + result.ErrorText;
                break;
            default:
                doc.MarkUnreachable(result.ErrorText, now);
                outcome = "Sin conexión: " + result.ErrorText;
                break;
        }
        foreach (var x in exchanges)
            data.Add(new ElectronicDocumentExchange(doc.Id, doc.Number, now, x.Method, outcome, x.Request, x.Response));
        await uow.SaveChangesAsync(ct);

        // Aceptado: el correo al cliente, si el proveedor no lo manda y el negocio lo pide.
        if (doc.Status == ElectronicStatus.Accepted && settings.AutoEmail && !providerEmail
            && doc.EmailSentUtc is null && doc.CustomerEmail is { } to)
        {
            try { await EmailCoreAsync(doc, to, ct); }
            catch (Exception error) when (error is not OperationCanceledException)
            {
                logger.LogWarning(error, "No se pudo enviar por correo el documento {Number}", doc.Number);
                doc.MarkEmailFailed(error.Message);
                await uow.SaveChangesAsync(ct);
            }
        }
    }

    /// <summary>Intenta transmitir los documentos de una venta que aún no han salido.</summary>
    public async Task TransmitForSalesAsync(IEnumerable<Guid?> saleIds, CancellationToken ct = default)
    {
        // Null ids are dropped and duplicates removed; with nothing left, no query runs.
        List<Guid> ids = [.. saleIds.Where(i => i.HasValue).Select(i => i!.Value).Distinct()];
        if (ids.Count == 0) return;
        // Only Pending documents; one already Sent is left to the queue.
        var pending = await data.ListAsync(data.Query<ElectronicDocument>()
            .Where(d => ids.Contains(d.SaleId) && d.Status == ElectronicStatus.Pending)
            .Select(d => d.Id), ct);
        foreach (Guid id in pending) await TransmitAsync(id, CheckoutWait, ct);
    }

    /// <summary>Transmite los documentos pendientes vencidos. Lo llama el trabajo en segundo plano.</summary>
    public async Task<int> ProcessQueueAsync(int take, CancellationToken ct)
    {
        // Training mode transmits nothing and reports 0 processed.
        if (training.IsActive) return 0; // en capacitación no se transmite nada
        var now = clock.UtcNow;
        // Pending and Sent documents come back here once their lease has passed SendingUntilUtc, so a send
        // that died midway is retried. A document with no NextAttemptUtc is never picked up. The
        // most overdue go first, at most take of them.
        var ids = await data.ListAsync(data.Query<ElectronicDocument>()
            .Where(d => (d.Status == ElectronicStatus.Pending || d.Status == ElectronicStatus.Sent)
                && d.NextAttemptUtc != null && d.NextAttemptUtc <= now
                && (d.SendingUntilUtc == null || d.SendingUntilUtc <= now))
            .OrderBy(d => d.NextAttemptUtc).Select(d => d.Id).Take(take), ct);
        foreach (var id in ids)
            await TransmitAsync(id, TimeSpan.FromSeconds(30), ct);
        // This counts documents attempted, not documents accepted.
        return ids.Count;
    }

    // ---- Correo y documentos ------------------------------------------------------------

    public async Task<SendResultDto> EmailAsync(Actor actor, Guid documentId, string? email, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        var doc = await RequireAsync(documentId, ct);
        // A blank address falls back to the document's customer email. The missing-address error
        // is raised before the accepted-status check.
        var to = string.IsNullOrWhiteSpace(email) ? doc.CustomerEmail : email.Trim();
        if (to is null) throw new AppException(AppErrorKind.Validation, "einvoice.email", "Indique el correo del cliente.");
        if (doc.Status != ElectronicStatus.Accepted) throw AppException.Conflict("einvoice.not_accepted",
            "El documento aún no está aceptado por la DIAN; se puede enviar cuando lo esté.");
        return await ResendCoreAsync(doc, Emails.Normalize(to), ct);
    }

    private async Task<SendResultDto> ResendCoreAsync(ElectronicDocument doc, string to, CancellationToken ct)
    {
        // Si el proveedor envía el correo, se reenvía por él.
        var settings = await SettingsAsync(ct);
        // Unlike ProviderSendsEmail, AutoEmail is not required here. The document's own provider
        // is used, not the one configured now.
        if (settings.EmailSender == EInvoiceEmailSender.Provider && doc.Provider != FiscalProvider.Simulator)
        {
            var result = await Provider(settings, doc.Provider)
                .ResendEmailAsync(await BuildAsync(doc, ct), to, Credentials(settings), ct);
            if (result?.Outcome == FiscalOutcome.Accepted)
            {
                doc.MarkEmailed(clock.UtcNow, EInvoiceEmailSender.Provider);
                await uow.SaveChangesAsync(ct);
                return new SendResultDto(true, false, $"Taxxa reenvió el documento {doc.Number} a {to}.");
            }
            // A null result falls through to sending from Lanverex. A provider refusal throws and
            // does not fall back.
            if (result is not null)
                throw AppException.Conflict("einvoice.resend", "Taxxa no reenvió el correo: " + result.ErrorText);
        }
        await EmailCoreAsync(doc, to, ct);
        return new SendResultDto(true, false, $"Documento {doc.Number} enviado a {to} desde el correo de Lanverex.");
    }

    /// <summary>
    /// Datos del correo de una venta para la pantalla comercial: el correo del
    /// cliente, si ya salió documento y si este puede guardarse en su ficha.
    /// </summary>
    public async Task<SaleEmailDto> GetSaleEmailAsync(Actor actor, Guid saleId, CancellationToken ct = default)
    {
        // The document's email wins over the customer's. The last flag needs an existing customer
        // who is not a final consumer and an actor with customers.manage.
        var (_, customer, doc) = await SaleForEmailAsync(saleId, ct);
        string? email = doc?.CustomerEmail ?? customer?.Email;
        return new SaleEmailDto(email, doc is not null, customer is not null
            && !customer.IsFinalConsumer && actor.Has("customers.manage"));
    }

    /// <summary>
    /// Reenvía el documento electrónico de una venta al correo que escribió el
    /// operador y, si así se pide, lo deja guardado en la ficha del cliente.
    /// </summary>
    public async Task<SendResultDto> ResendSaleEmailAsync(Actor actor, Guid saleId, ResendSaleEmailRequest r, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        if (string.IsNullOrWhiteSpace(r.Email))
            throw new AppException(AppErrorKind.Validation, "einvoice.email", "Indique el correo del cliente.");
        string to = Emails.Normalize(r.Email);
        var (sale, customer, doc) = await SaleForEmailAsync(saleId, ct);
        // El correo se escribe al momento de reenviar — con el cliente
        // delante —, que es justo cuando este pide recibirlo.
        if (r.SaveToCustomer && customer is not null && !customer.IsFinalConsumer
            && !string.Equals(customer.Email, to, StringComparison.OrdinalIgnoreCase))
        {
            // The permission is required only when the stored email actually changes. The
            // comparison ignores case.
            actor.Require("customers.manage");
            customer.Update(customer.DocumentType, customer.DocumentNumber, customer.Name,
                to, customer.Phone, customer.Address);
            audit.Add(new AuditEntry(clock.UtcNow, "customer.email", actor.UserId, null, actor.Terminal,
                $"{customer.Name}: {to} (reenvío de {sale.Number})"));
            // Saved before sending, so the new email stays on the customer even if sending then
            // fails.
            await uow.SaveChangesAsync(ct);
        }
        if (doc is not null) return await ResendCoreAsync(doc, to, ct);
        // Sin documento fiscal aceptado no se manda un derivado.
        if (await data.AnyAsync(data.Query<ElectronicDocument>().Where(d => d.SaleId == saleId), ct))
            throw AppException.Conflict("einvoice.not_accepted",
                "El documento aún no está aceptado por la DIAN; se puede enviar cuando lo esté.");
        return await messaging.SendSaleAsync(actor, sale.Id, new SendDocumentRequest(to, null), ct);
    }

    private async Task<(Sale Sale, Customer? Customer, ElectronicDocument? Doc)> SaleForEmailAsync(Guid saleId, CancellationToken ct)
    {
        var sale = await data.FirstOrDefaultAsync(data.Query<Sale>().Where(s => s.Id == saleId), ct)
            ?? throw AppException.NotFound("sale.not_found", "Venta no encontrada.");
        var customer = await data.FirstOrDefaultAsync(data.Query<Customer>().Where(c => c.Id == sale.CustomerId), ct);
        // When several documents are accepted, the latest issued is used.
        var doc = await data.FirstOrDefaultAsync(data.Query<ElectronicDocument>()
            .Where(d => d.SaleId == saleId && d.Status == ElectronicStatus.Accepted)
            .OrderByDescending(d => d.IssuedUtc), ct);
        return (sale, customer, doc);
    }

    private async Task EmailCoreAsync(ElectronicDocument doc, string to, CancellationToken ct)
    {
        var business = await reference.BusinessAsync(ct);
        var settings = await SettingsAsync(ct);
        // This local named data shadows the data store field for the rest of the method, so any
        // store query added below it would need the field reached some other way.
        var data = await BuildAsync(doc, ct);
        // El XML validado que entrega el proveedor; si no lo hay, va solo el PDF.
        var xml = await Provider(settings, doc.Provider).DownloadXmlAsync(data, Credentials(settings), ct);
        // With no page, the ticket is rendered at 32 columns for paper up to 58 mm and at 48
        // otherwise.
        var pdf = await print.SalePageAsync(doc.SaleId, ct) // la factura diligenciada; si no hay, el ticket de respaldo
            ?? renderer.RenderPdf(await print.SaleTicketAsync(doc.SaleId, false, ct, false),
                business.PaperWidthMm <= 58 ? 32 : 48);
        var attachments = new List<OutgoingAttachment> { new(doc.Number + ".pdf", "application/pdf", pdf) };
        if (xml is not null) attachments.Add(new OutgoingAttachment(doc.Number + ".xml", "application/xml", xml));
        var kind = FiscalIssuer.KindLabel(doc.Kind);
        // The label is capitalized by its first character, so it must not be empty.
        await messaging.SendEmailAsync(to, $"{char.ToUpper(kind[0])}{kind[1..]} {doc.Number} · {business.Name}",
            $"<p>Hola {System.Net.WebUtility.HtmlEncode(doc.CustomerName)},</p>\r\n" +
            $"<p>Adjuntamos su {kind} <b>{doc.Number}</b> de <b>{System.Net.WebUtility.HtmlEncode(business.Name)}</b>, validada por la DIAN.</p>\r\n" +
            $"<p>CUFE/CUDE: {doc.Cufe}</p>", attachments, ct);
        // Marked only after the send returns, so a failed send leaves the document unmarked.
        doc.MarkEmailed(clock.UtcNow, EInvoiceEmailSender.Lanverex);
        await uow.SaveChangesAsync(ct);
    }

    /// <summary>Historial de intercambios con el proveedor, para revisar errores.</summary>
    public async Task<IReadOnlyList<ElectronicExchangeDto>> ExchangesAsync(Guid documentId, CancellationToken ct = default)
        => (await data.ListAsync(data.Query<ElectronicDocumentExchange>()
            .Where(x => x.DocumentId == documentId).OrderByDescending(x => x.OccurredUtc), ct))
            .Select(x => new ElectronicExchangeDto(x.Id, x.OccurredUtc, x.Method, x.Outcome, x.Request, x.Response))
            .ToList();

    public async Task<byte[]> DownloadXmlAsync(Guid documentId, CancellationToken ct = default)
    {
        var doc = await RequireAsync(documentId, ct);
        var settings = await SettingsAsync(ct);
        // The local data shadows the data store field from here on, as in EmailCoreAsync.
        var data = await BuildAsync(doc, ct);
        return await Provider(settings, doc.Provider).DownloadXmlAsync(data, Credentials(settings), ct)
            ?? throw AppException.NotFound("einvoice.xml", "El proveedor aún no tiene el XML de este documento.");
    }

    // ---- Construcción del envío ---------------------------------------------------------

    public async Task<FiscalDocumentData> BuildAsync(ElectronicDocument doc, CancellationToken ct)
    {
        var sale = await data.FirstOrDefaultAsync(data.Query<Sale>().Where(s => s.Id == doc.SaleId), ct)
            ?? throw AppException.NotFound("sale.not_found", "Venta no encontrada.");
        var business = await reference.BusinessAsync(ct);
        var range = await data.FirstOrDefaultAsync(data.Query<NumberingRange>().Where(r => r.Id == doc.RangeId), ct)
            ?? throw AppException.NotFound("range.not_found", "Rango no encontrado.");
        var customer = await data.FindAsync<Customer>(sale.CustomerId, ct);
        var register = await data.FindAsync<CashRegister>(sale.RegisterId, ct);

        FiscalReference? noteReference = null;
        if (doc.ReferenceDocumentId is { } refId)
        {
            var original = await RequireAsync(refId, ct);
            decimal? originalTotal = sale.OriginalSaleId is { } osid
                ? await data.FirstOrDefaultAsync(data.Query<Sale>().Where(s => s.Id == osid).Select(s => (decimal?)s.Total), ct)
                : null;
            // A return whose absolute total reaches the original sale total is sent with 2, any
            // smaller one with 1. For example, against an original of 100000, a return of -100000
            // gives 2 and -40000 gives 1. If the original sale is not found, 1 is used.
            bool credit = originalTotal is { } total && Math.Abs(sale.Total) >= total;
            noteReference = new FiscalReference(original.Kind, original.Number, original.Cufe,
                clock.ToLocal(original.IssuedUtc, business.TimeZoneId), sale.Reason ?? "Devolución",
                credit ? 2 : 1, original.ProviderReference);
        }

        var lines = sale.Lines.OrderBy(l => l.LineNo).Select(l => new FiscalLine(
            l.LineNo, l.ProductCode, l.ProductName, UnitCode(l.Unit), l.Quantity, l.UnitPrice,
            l.Gross, l.Discount, l.Base, TaxCode(l.TaxKind),
            l.TaxKind == TaxKind.Exempt ? 0 : l.TaxPercent, l.Tax, l.Total, l.LiquorTax, l.IsCourtesy)).ToList();

        // Exempt lines ("ZZ") are left out of the tax summary. Lines sharing code and percent
        // collapse into one entry. Two lines at the same percent with bases 100 and 50 and taxes
        // 19 and 9.5 give base 150 and tax 28.5.
        var taxes = lines.Where(l => l.TaxCode != "ZZ").GroupBy(l => (l.TaxCode, l.TaxPercent))
            .Select(g => new FiscalTax(g.Key.TaxCode, g.Key.TaxPercent, g.Sum(x => x.Base), g.Sum(x => x.Tax))).ToList();
        var liquor = lines.Sum(l => l.LiquorTax);
        // The liquor tax travels as its own entry with percent and base 0, and only when some line
        // carries it.
        if (liquor != 0) taxes.Add(new FiscalTax(LiquorTaxCode, 0, 0, liquor));

        var means = sale.Payments.Select(p => new FiscalPayment(MeansCode(p.Method), p.MethodName ?? p.Method.ToString(), p.Amount)).ToList();
        // A sale with no payment rows is reported as one cash payment for the whole total.
        if (means.Count == 0) means.Add(new FiscalPayment("10", "Efectivo", sale.Total));

        var nit = Domain.Common.TaxIds.Digits(business.TaxId);
        // With no digits in the business tax id, the check digit is sent as 0.
        var seller = new FiscalSeller(nit, nit.Length > 0 ? Domain.Common.TaxIds.CheckDigit(nit) : 0,
            business.Name, business.Address, business.City, business.Phone, business.Email,
            business.TaxRegime, business.IsCompany, business.Responsibilities, business.VatRegime,
            business.DepartmentCode, business.TownCode, business.PostalCode, business.TradeName, business.TaxNote);
        // El tipo 31 es el NIT: viaja solo con dígitos y con su dígito de verificación.
        bool isNit = doc.CustomerDocType == 31;
        var partyDocument = isNit ? Domain.Common.TaxIds.Digits(doc.CustomerDocument) : doc.CustomerDocument;
        var party = new FiscalParty(doc.CustomerDocType, partyDocument,
            isNit ? Domain.Common.TaxIds.CheckDigit(partyDocument) : (int?)null,
            doc.CustomerName, doc.CustomerEmail, customer?.Phone, customer?.Address,
            doc.CustomerDocument == FiscalIssuer.FinalConsumerDocument);

        return new FiscalDocumentData(doc.Kind, doc.Prefix, doc.Consecutive, doc.Number,
            clock.ToLocal(doc.IssuedUtc, business.TimeZoneId), doc.Environment, seller, party, lines, taxes, means,
            new FiscalTotals(sale.Gross, sale.DiscountTotal, sale.BaseTotal, sale.TaxTotal, sale.Total, sale.Tip, sale.LiquorTaxTotal),
            new FiscalRange(range.ResolutionNumber, range.ResolutionDate, range.Prefix, range.FromNumber, range.ToNumber,
                range.ValidFrom, range.ValidTo, range.TechnicalKey), noteReference, sale.Reason, doc.IsContingency, register?.Name, sale.UserName,
            false, doc.ProviderReference);
    }

    /// <summary>
    /// Every tax kind other than INC and exempt maps to "01".
    /// </summary>
    public static string TaxCode(TaxKind kind) => kind switch
    {
        TaxKind.Inc => "04",
        TaxKind.Exempt => "ZZ",
        _ => "01",
    };

    public static string MeansCode(PaymentMethod method) => method switch
    {
        PaymentMethod.Cash => "10",
        PaymentMethod.Card => "48",
        PaymentMethod.Transfer => "47",
        PaymentMethod.GiftCard or PaymentMethod.Loyalty or PaymentMethod.Voucher or PaymentMethod.CustomerBalance => "ZZZ",
        _ => "1",
    };

    /// <summary>
    /// Matching ignores case; any unit not listed maps to "94".
    /// </summary>
    public static string UnitCode(string unit) => unit.ToUpperInvariant() switch
    {
        "KG" => "KGM", "G" => "GRM", "LB" => "LBR",
        "L" => "LTR", "ML" => "MLT", "GL" => "GLL",
        "M" => "MTR", "CM" => "CMT", "M2" => "MTK",
        "CAJA" => "BX", "PAQ" => "PK", "DOC" => "DZN",
        "PAR" => "PR", "ROL" => "RO", "BOL" => "BG",
        "BOT" => "BO", "LATA" => "CA", "HR" => "HUR",
        _ => "94",
    };

    private async Task<ElectronicDocument> RequireAsync(Guid id, CancellationToken ct)
        => await data.FirstOrDefaultAsync(data.Query<ElectronicDocument>().Where(d => d.Id == id), ct)
            ?? throw AppException.NotFound("einvoice.not_found", "Documento electrónico no encontrado.");

    /// <summary>
    /// A missing settings row is created with defaults and added. It is stored only if the caller
    /// later saves changes.
    /// </summary>
    private async Task<EInvoiceSettings> SettingsAsync(CancellationToken ct)
    {
        var settings = await data.FirstOrDefaultAsync(data.Query<EInvoiceSettings>(), ct);
        if (settings is null)
        {
            settings = new EInvoiceSettings();
            data.Add(settings);
        }
        return settings;
    }

    private IFiscalProvider Provider(EInvoiceSettings s, FiscalProvider? kind = null)
    {
        // Passing the document's provider keeps existing documents on the provider that issued
        // them, even after the setting changes.
        var wanted = kind ?? s.Provider;
        return providers.FirstOrDefault(p => p.Kind == wanted)
            ?? throw AppException.Conflict("einvoice.provider", $"El proveedor {wanted} no está disponible en esta instalación.");
    }

    /// <summary>
    /// The secret is unprotected on every call and is null when none is stored.
    /// </summary>
    private FiscalCredentials Credentials(EInvoiceSettings s) => new(s.Environment,
        s.Username, s.SecretProtected is null ? null : secrets.Unprotect(s.SecretProtected), s.ProviderKey, s.EndpointOverride);

    /// <summary>
    /// Range validity is judged on the business's local date, not the UTC date.
    /// </summary>
    private async Task<DateOnly> TodayAsync(CancellationToken ct)
    {
        var business = await reference.BusinessAsync(ct);
        return DateOnly.FromDateTime(clock.ToLocal(clock.UtcNow, business.TimeZoneId));
    }

    private async Task<List<ElectronicDocumentDto>> ToDtosAsync(IReadOnlyList<ElectronicDocument> docs, CancellationToken ct)
    {
        // Sales and referenced documents are loaded in two batched queries. A missing sale shows
        // an empty number and a 0 total.
        var saleIds = docs.Select(d => d.SaleId).Distinct().ToList();
        var sales = (await data.ListAsync(data.Query<Sale>().Where(s => saleIds.Contains(s.Id))
            .Select(s => new { s.Id, s.Number, s.Total }), ct)).ToDictionary(s => s.Id);
        var refIds = docs.Where(d => d.ReferenceDocumentId is not null).Select(d => d.ReferenceDocumentId!.Value).ToList();
        var refs = (await data.ListAsync(data.Query<ElectronicDocument>().Where(d => refIds.Contains(d.Id))
            .Select(d => new { d.Id, d.Number }), ct)).ToDictionary(d => d.Id, d => d.Number);
        return docs.Select(d => new ElectronicDocumentDto(
            d.Id, d.SaleId, sales.GetValueOrDefault(d.SaleId)?.Number ?? "", (EDocKind)d.Kind, d.Number, d.IssuedUtc,
            (EEnvironment)d.Environment, (EDocStatus)d.Status, d.Cufe, d.QrData, d.Attempts, d.LastAttemptUtc, d.AcceptedUtc,
            d.LastError, d.IsContingency,
            d.ReferenceDocumentId is { } rid ? refs.GetValueOrDefault(rid) : null,
            d.CustomerDocType, d.CustomerDocument, d.CustomerName, d.CustomerEmail,
            sales.GetValueOrDefault(d.SaleId)?.Total ?? 0m, d.EmailSentUtc, d.EmailError,
            d.EmailSender is { } s ? (EEmailSender)s : (EEmailSender?)null)).ToList();
    }

    /// <summary>
    /// El modo demo de Taxxa solo se ofrece si la instalación tiene
    /// registrado ese proveedor.
    /// </summary>
    private bool DemoAvailable => providers.Any(p => p.Kind == FiscalProvider.TaxxaDemo);

    private EInvoiceSettingsDto ToDto(EInvoiceSettings s)
        => new((EProvider)s.Provider, (EEnvironment)s.Environment, s.Username, s.HasSecret,
            s.ProviderKey, s.EndpointOverride, s.AutoEmail, DemoAvailable, s.OnlyElectronic, (EEmailSender)s.EmailSender);
}
