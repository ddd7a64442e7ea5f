using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Fiscal;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// La imprenta digital fiscal: convierte las facturas emitidas en documentos fiscales del
/// proveedor, que les asigna número de control.
/// <para>
/// Regla de negocio sagrada: <b>la venta se confirma siempre</b>. Este servicio no escribe en la
/// venta, no decide cobrar, no imprime ni devuelve nada al llamador que convierta una caída de un
/// tercero en un rechazo de la venta. Todo lo que toca la confirmación de una venta entra como
/// lista de identificadores vendidos (<see cref="TransmitForSalesAsync"/>) para transmitirse
/// después y por su cuenta, de modo que un fallo de la red jamás toca lo confirmado.
/// </para>
/// <para>
/// Una factura fiscal (<see cref="FiscalDeviceDocumentKind.Invoice"/>) siempre transmite la venta
/// del propio recibo. Una nota de crédito fiscal (<see cref="FiscalDeviceDocumentKind.CreditNote"/>)
/// transmite la venta original: comparte el número de control de su factura y, por tanto, debe
/// esperar a que la original haya recibido primero el suyo.
/// </para>
/// </summary>
public sealed class DigitalPrinterService
{
    /// <summary>Tiempo máximo que el cobro espera a que el proveedor responda.</summary>
    public static readonly TimeSpan CheckoutWait = TimeSpan.FromSeconds(8);

    private static readonly SemaphoreSlim transmitGate = new(1, 1);

    private readonly IDataStore data; private readonly IUnitOfWork uow; private readonly IClock clock; private readonly IAuditLog audit;
    private readonly ISecretProtector secrets; private readonly IEnumerable<IDigitalPrinterProvider> providers;
    private readonly FiscalDeviceService documents; private readonly ReferenceData reference; private readonly ITrainingMode training;

    public DigitalPrinterService(IDataStore data, IUnitOfWork uow, IClock clock, IAuditLog audit, ISecretProtector secrets,
        IEnumerable<IDigitalPrinterProvider> providers, FiscalDeviceService documents, ReferenceData reference, ITrainingMode training)
    {
        this.data = data; this.uow = uow; this.clock = clock; this.audit = audit; this.secrets = secrets;
        this.providers = providers; this.documents = documents; this.reference = reference; this.training = training;
    }

    /// <summary>La configuración. La credencial nunca sale en claro: sólo si ya la hay.</summary>
    public async Task<DigitalPrinterSettingsDto> GetSettingsAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        return ToDto(await SettingsAsync(ct));
    }

    /// <summary>Guarda la configuración. Una credencial vacía borra la que estaba; sin credencial se conserva.</summary>
    public async Task<DigitalPrinterSettingsDto> SaveSettingsAsync(Actor actor, SaveDigitalPrinterSettingsRequest r, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var settings = await SettingsAsync(ct);
        settings.Update((DigitalPrinterProvider)r.Provider, r.Production ? FiscalEnvironment.Production : FiscalEnvironment.Test,
            r.Username, r.Endpoint, r.Series);
        // Null keeps the stored credential, an empty string clears it, and anything else is stored
        // only in protected form.
        if (r.Secret is not null)
            settings.SetSecret(r.Secret.Length == 0 ? null : secrets.Protect(r.Secret));
        audit.Add(new AuditEntry(clock.UtcNow, "digital_printer.settings", actor.UserId, null, actor.Terminal,
            $"Proveedor {r.Provider}, ambiente {(r.Production ? "producción" : "pruebas")}"));
        await uow.SaveChangesAsync(ct);
        return ToDto(settings);
    }

    /// <summary>Prueba la conexión con las credenciales guardadas.</summary>
    public async Task<DigitalPrinterTestDto> TestAsync(Actor actor, CancellationToken ct = default)
    {
        actor.Require("settings.manage");
        var settings = await SettingsAsync(ct);
        var result = await Provider(settings.Provider).TestAsync(Credentials(settings), ct);
        // Success means only an Issued outcome. A provider message replaces the default text
        // either way.
        return new DigitalPrinterTestDto(result.Outcome == DigitalOutcome.Issued,
            result.Message ?? (result.Outcome == DigitalOutcome.Issued ? "Conexión correcta." : "Sin respuesta del proveedor."));
    }

    public async Task<IReadOnlyList<DigitalDocumentDto>> ListAsync(Actor actor, bool onlyProblems, CancellationToken ct = default)
    {
        RequireView(actor);
        var query = data.Query<DigitalPrinterDocument>();
        if (onlyProblems)
            query = query.Where(d => d.Status != DigitalDocumentStatus.Issued);
        // Only the 200 most recent documents are listed.
        var docs = await data.ListAsync(query.OrderByDescending(d => d.CreatedUtc).Take(200), ct);
        return await ToDtosAsync(docs, ct);
    }

    /// <summary>El documento fiscal de una venta, si se transmitió.</summary>
    public async Task<DigitalPrinterDocument?> FindAsync(Guid saleId, CancellationToken ct = default) =>
        await data.FirstOrDefaultAsync(data.Query<DigitalPrinterDocument>().Where(d => d.SaleId == saleId), ct);

    /// <summary>Reintento manual de un documento que no se ha podido emitir.</summary>
    public async Task<DigitalDocumentDto> RetryAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        var doc = await data.FirstOrDefaultAsync(data.Query<DigitalPrinterDocument>().Where(d => d.Id == id), ct)
                  ?? throw AppException.NotFound("digital_printer.not_found", "El documento no existe.");
        // Retry must be saved before transmitting, because TransmitAsync reloads the document and
        // ignores anything not Pending.
        doc.Retry(clock.UtcNow);
        audit.Add(new AuditEntry(clock.UtcNow, "digital_printer.retry", actor.UserId, null, actor.Terminal,
            $"Reenvío del documento de la venta {doc.SaleId}"));
        await uow.SaveChangesAsync(ct);
        await TransmitAsync(doc.Id, ct);
        // Reloaded so the returned status reflects what the transmission recorded.
        var refreshed = await data.FirstOrDefaultAsync(data.Query<DigitalPrinterDocument>().Where(d => d.Id == id), ct);
        return (await ToDtosAsync([refreshed!], ct)).Single();
    }

    /// <summary>
    /// Transmite las ventas recién confirmadas. <b>Nunca</b> impide el cierre: espera como máximo
    /// <see cref="CheckoutWait"/> y se queda con lo que le dé tiempo; el resto lo recoge la
    /// cola y, si hace falta, lo reenvía la persona. El llamador debe invocarlo <b>tras</b> haber
    /// confirmado la venta.
    /// </summary>
    public async Task TransmitForSalesAsync(IEnumerable<Guid?> saleIds, CancellationToken ct = default)
    {
        // Null ids and duplicates are dropped. With nothing left, no query runs and the sale
        // closes at once.
        var ids = saleIds.Where(i => i.HasValue).Select(i => i!.Value).Distinct().ToList();
        if (ids.Count == 0) return;
        // Oldest first, so an original invoice queued earlier goes out before a credit note that
        // waits on it.
        var queued = await data.ListAsync(data.Query<DigitalPrinterDocument>()
            .Where(d => ids.Contains(d.SaleId) && d.Status == DigitalDocumentStatus.Pending)
            .OrderBy(d => d.CreatedUtc).Select(d => d.Id), ct);
        // Ends on the caller's cancellation or after CheckoutWait, whichever comes first.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(CheckoutWait);
        foreach (var documentId in queued)
        {
            // Only the checkout deadline is swallowed here. A cancellation from the caller still
            // propagates.
            try { await TransmitAsync(documentId, deadline.Token); }
            // El tiempo del cobro se acabó: lo demás lo intentará la cola.
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return; }
        }
    }

    /// <summary>Toma de la cola los documentos cuya hora de reintento ha llegado. Devuelve cuántos hizo.</summary>
    public async Task<int> ProcessQueueAsync(int take, CancellationToken ct)
    {
        // La imprenta digital tampoco reporta en modo entrenamiento: la práctica no emite nada real.
        if (training.IsActive) return 0;
        var now = clock.UtcNow;
        // Documents with no scheduled attempt are never picked by the queue. At most `take` are
        // processed, oldest first.
        var due = await data.ListAsync(data.Query<DigitalPrinterDocument>()
            .Where(d => d.Status == DigitalDocumentStatus.Pending && d.NextAttemptUtc != null && d.NextAttemptUtc <= now)
            .OrderBy(d => d.CreatedUtc).Select(d => d.Id).Take(take), ct);
        foreach (var documentId in due)
            await TransmitAsync(documentId, ct);
        // This is the number attempted, not the number issued.
        return due.Count;
    }

    /// <summary>Transmite un documento pendiente y registra el resultado: emitido, rechazado o aplazado.</summary>
    public async Task<DigitalDocumentStatus> TransmitAsync(Guid documentId, CancellationToken ct)
    {
        await transmitGate.WaitAsync(ct);
        try { return await TransmitOneAsync(documentId, ct); }
        finally { transmitGate.Release(); }
    }

    private async Task<DigitalDocumentStatus> TransmitOneAsync(Guid documentId, CancellationToken ct)
    {
        var doc = await data.FirstOrDefaultAsync(data.Query<DigitalPrinterDocument>().Where(d => d.Id == documentId), ct);
        // Only a Pending document is sent. A repeated call on an issued or rejected one returns
        // its status unchanged, and an unknown id reports Rejected.
        if (doc is null || doc.Status != DigitalDocumentStatus.Pending) return doc?.Status ?? DigitalDocumentStatus.Rejected;

        var now = clock.UtcNow;
        var sale = await data.FirstOrDefaultAsync(data.Query<Sale>().Where(s => s.Id == doc.SaleId), ct);
        if (sale is null)
        {
            // With no sale there is nothing to transmit, so the document is rejected rather than
            // retried.
            doc.MarkRejected("La venta no existe.");
            await uow.SaveChangesAsync(ct);
            return doc.Status;
        }

        FiscalReferenceDto? referenceDoc = null;
        if (doc.Kind == FiscalDeviceDocumentKind.CreditNote)
        {
            var original = await data.FirstOrDefaultAsync(data.Query<DigitalPrinterDocument>().Where(d => d.SaleId == sale.OriginalSaleId), ct);
            // A missing or rejected original can't gain a control number by waiting, so the credit
            // note is rejected outright rather than deferred.
            if (original is null || original.Status == DigitalDocumentStatus.Rejected)
            {
                doc.MarkRejected("La factura original no tiene número de control de la imprenta digital: reenvíela primero.");
                await uow.SaveChangesAsync(ct);
                return doc.Status;
            }
            // The original is still pending. Marking this unreachable schedules a later attempt,
            // so the queue retries once the invoice is issued.
            if (!original.IsIssued)
            {
                doc.MarkUnreachable("Espera a que la factura original reciba su número de control.", now);
                await uow.SaveChangesAsync(ct);
                return doc.Status;
            }
            var originalSale = await data.FirstOrDefaultAsync(data.Query<Sale>().Where(s => s.Id == original.SaleId), ct);
            // IsIssued was checked above, which is what IssuedUtc.Value relies on. Without a
            // provider document number, the original sale number is used.
            referenceDoc = new FiscalReferenceDto(original.DocumentNumber ?? originalSale!.Number, "", original.IssuedUtc!.Value, original.ControlNumber);
        }

        var settings = await SettingsAsync(ct);
        var business = await reference.BusinessAsync(ct);
        var view = await documents.BuildAsync(sale, doc.Kind, referenceDoc, ct);
        var issuer = new DigitalIssuer(business.TaxId, business.Name, business.Address, business.Phone, business.Email);
        // The document date is the sale's issue time in the business's time zone, not UTC.
        var localIssued = clock.ToLocal(sale.IssuedUtc, business.TimeZoneId);
        var bsRate = sale.OfficialRate;
        var igtfBs = sale.IgtfAmount;
        // The payload carries one more than the count of issued documents across all sales in the
        // configured environment: with 41 issued, this send carries 42.
        var issuedInPrinter = await data.CountAsync(data.Query<DigitalPrinterDocument>().Where(d => d.Status == DigitalDocumentStatus.Issued && d.Environment == settings.Environment), ct);
        var payload = new DigitalDocumentData(view, issuer, localIssued, sale.Number, business.LegalCurrency, sale.ReferenceCurrency,
            bsRate, igtfBs, issuedInPrinter + 1);

        DigitalPrintResult result;
        try
        {
            result = await Provider(doc.Provider).SubmitAsync(payload, Credentials(settings), ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation leaves the document Pending and unmodified, so the queue or the
            // checkout deadline can pick it up again.
            throw; // La transmisión se canceló: la cola la retoma.
        }
        catch (Exception error)
        {
            // Any other failure counts as unreachable. It is deferred for a retry instead of being
            // rejected.
            result = new DigitalPrintResult(DigitalOutcome.Unreachable, null, null, null, null, error.Message);
        }

        switch (result.Outcome)
        {
            case DigitalOutcome.Issued:
                // The point of issuing is the control number, so an "issued" reply without one is
                // rejected.
                if (string.IsNullOrWhiteSpace(result.ControlNumber))
                    doc.MarkRejected("El proveedor respondió sin número de control.");
                else
                    doc.MarkIssued(result.DocumentNumber, result.ControlNumber, result.Url, result.ProviderReference, clock.UtcNow);
                break;
            case DigitalOutcome.Rejected:
                doc.MarkRejected(result.Message ?? "Rechazado por el proveedor.");
                break;
            default:
                doc.MarkUnreachable(result.Message ?? "Sin respuesta del proveedor.", clock.UtcNow);
                break;
        }
        await uow.SaveChangesAsync(ct);
        return doc.Status;
    }

    #region privado

    private static void RequireView(Actor actor)
    {
        // Any one of these permissions allows viewing. Otherwise Require reports the failure
        // against settings.manage.
        if (actor.Has("settings.manage") || actor.Has("sales.create") || actor.Has("reports.view")) return;
        actor.Require("settings.manage");
    }

    private async Task<DigitalPrinterSettings> SettingsAsync(CancellationToken ct)
    {
        // With no row yet, defaults are created and added. They persist only if this unit of work
        // is later saved.
        var settings = await data.FirstOrDefaultAsync(data.Query<DigitalPrinterSettings>(), ct);
        if (settings is not null) return settings;
        settings = new DigitalPrinterSettings();
        data.Add(settings);
        return settings;
    }

    /// <summary>
    /// A configured provider with no registered implementation is reported as a conflict, not a
    /// null.
    /// </summary>
    private IDigitalPrinterProvider Provider(DigitalPrinterProvider kind) =>
        providers.FirstOrDefault(p => p.Kind == kind)
        ?? throw AppException.Conflict("digital_printer.provider", "El proveedor de imprenta digital elegido no está disponible en esta instalación.");

    /// <summary>
    /// The credential is unprotected only here, when credentials are built for a provider call.
    /// </summary>
    private DigitalPrinterCredentials Credentials(DigitalPrinterSettings s) => new(s.Environment, s.Username,
        s.SecretProtected is null ? null : secrets.Unprotect(s.SecretProtected), s.EndpointOverride, s.Series);

    /// <summary>
    /// Only whether a secret exists is exposed, never its value.
    /// </summary>
    private static DigitalPrinterSettingsDto ToDto(DigitalPrinterSettings s) => new((DigitalPrinterProviderKind)s.Provider,
        s.Environment == FiscalEnvironment.Production, s.Username, s.HasSecret, s.EndpointOverride, s.Series);

    private async Task<IReadOnlyList<DigitalDocumentDto>> ToDtosAsync(IReadOnlyList<DigitalPrinterDocument> docs, CancellationToken ct)
    {
        // All sales are fetched in one query. A document whose sale is missing shows an empty
        // number, a zero total and no customer.
        var saleIds = docs.Select(d => d.SaleId).Distinct().ToList();
        var sales = await data.ListAsync(data.Query<Sale>().Where(s => saleIds.Contains(s.Id))
            .Select(s => new { s.Id, s.Number, s.Total, s.CustomerName }), ct);
        var byId = sales.ToDictionary(s => s.Id);
        return docs.Select(d =>
        {
            var sale = byId.GetValueOrDefault(d.SaleId);
            // Totals are listed without sign, so a sale total of -25 lists as 25.
            return new DigitalDocumentDto(d.Id, d.SaleId, sale?.Number ?? "",
                d.Kind == FiscalDeviceDocumentKind.CreditNote ? FiscalDocumentKind.CreditNote : FiscalDocumentKind.Invoice,
                (DigitalDocumentStatusKind)d.Status, d.DocumentNumber, d.ControlNumber, d.IssuedUtc, d.Url, d.CreatedUtc, Math.Abs(sale?.Total ?? 0),
                sale?.CustomerName ?? "", d.Attempts, d.LastError, d.Environment == FiscalEnvironment.Test);
        }).ToList();
    }

    #endregion
}
