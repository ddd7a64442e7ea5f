using System.Text.Json;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Contingencia sin conexión del lado del servidor: el paquete con que la caja vende sin red
/// (catálogo, medios de pago y una tanda de números), la subida de lo vendido, que entra al libro
/// por el mismo cobro de la caja, y las ventas que no pudieron entrar y quedan retenidas.
/// </summary>
public sealed class OfflineSalesService(
    IDataStore data, IUnitOfWork uow, ITransactionRunner tx, INumberAllocator numbers, IAuditLog audit,
    IClock clock, ReferenceData reference, PosService pos, PrintService print, OperationKeys keys)
{
    /// <summary>Números que se bloquean para la caja cada vez que pide una tanda nueva.</summary>
    public const int BlockSize = 1000;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>El paquete para vender sin red; con <paramref name="newBlock"/>, con una tanda nueva de números.</summary>
    public async Task<OfflineSnapshotDto> SnapshotAsync(Actor actor, Guid registerId, bool newBlock, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        await reference.RequireBranchAccessAsync(actor, registerId, ct);
        var register = await reference.RegisterAsync(registerId, ct);
        var business = await reference.BusinessAsync(ct);
        var taxes = (await data.ListAsync(data.Query<TaxRate>(), ct)).ToDictionary(t => t.Id);
        var categories = await data.ListAsync(data.Query<Category>().Where(c => c.IsActive).OrderBy(c => c.SortOrder), ct);
        var names = categories.ToDictionary(c => c.Id, c => c.Name);
        var products = await data.ListAsync(data.Query<Product>()
            .Where(p => p.IsActive && !p.IsIngredient && p.Kind != ProductKind.VariantTemplate).OrderBy(p => p.Name), ct);
        var methods = await data.ListAsync(data.Query<PaymentMethodConfig>().Where(m => m.IsActive).OrderBy(m => m.SortOrder), ct);
        var consumer = await reference.FinalConsumerAsync(ct);
        var (header, footer, showTax) = await print.TicketFrameAsync(registerId, ct);
        var design = await print.OfflineTicketDesignAsync(registerId, ct);

        // Sin tanda nueva el bloque va vacío: la caja sigue con el que ya tiene.
        OfflineBlockDto? block = null;
        if (newBlock)
        {
            var (prefix, first) = await tx.RunAsync(() => numbers.ReserveBlockAsync(SeriesKind.OfflineTicket, BlockSize, ct), ct);
            block = new OfflineBlockDto(prefix, first, first + BlockSize - 1);
            audit.Add(new AuditEntry(clock.UtcNow, "offline.block", actor.UserId, null, actor.Terminal ?? "",
                $"{register.Name}: {prefix}{first} a {prefix}{block.Last}"));
            await uow.SaveChangesAsync(ct);
        }

        return new OfflineSnapshotDto(clock.UtcNow, register.Id, register.Name, business.Name, business.TaxId,
            business.TicketHeader ?? "", business.TicketFooter ?? "", business.PaperWidthMm,
            products.Select(p => new OfflineProductDto(p.Id, p.Code, p.Barcodes.Select(b => b.Code).ToList(), p.Name, p.Price,
                p.Unit, p.AllowsFraction, p.IsQuickAccess,
                p.CategoryId is { } c && names.TryGetValue(c, out var category) ? category : "", p.CategoryId,
                taxes.TryGetValue(p.TaxRateId, out var tax) ? tax.Code : "", tax?.Percent ?? 0,
                p.HasLiquorTax ? p.LiquorTaxPerUnit : 0, p.ImageFile is not null, CatalogService.ImageVersion(p),
                p.TracksSerials, p.AllowsFraction, p.AsksPrice)).ToList(),
            methods.Select(m => new OfflinePaymentMethodDto(m.Id, m.Name, (PayMethod)m.Kind, m.RequiresReference)).ToList(),
            block!, register.Code, header, footer, showTax,
            categories.Select(c => new CategoryDto(c.Id, c.Name, c.SortOrder, c.IsActive, products.Count(p => p.CategoryId == c.Id))).ToList(),
            consumer.Id, consumer.Name, consumer.DocumentNumber, business.GroupSameProducts,
            await reference.WarehouseForRegisterAsync(registerId, ct), design?.LayoutJson, design?.Frame);
    }

    /// <summary>
    /// Sube lo vendido sin red. Cada venta entra por el cobro de la caja con su número, su hora y sus
    /// precios; la que ya estaba (mismo id o misma clave de operación) no entra dos veces, y la que no
    /// puede entrar queda retenida en el servidor con el motivo.
    /// </summary>
    public async Task<OfflineUploadResult> UploadAsync(Actor actor, OfflineUploadRequest request, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        var accepted = new List<string>();
        var duplicates = new List<string>();
        var rejected = new List<OfflineRejectionDto>();
        var stored = new List<Guid>();
        foreach (var sale in request.Sales.OrderBy(s => s.IssuedUtc))
        {
            if (await data.AnyAsync(data.Query<Sale>().Where(s => s.OfflineSourceId == sale.Id), ct)
                || sale.OperationKey is { } key && await keys.FindAsync(key, ct) is { Kind: OperationKind.Sale, DocumentId: not null })
            {
                duplicates.Add(sale.Number);
                stored.Add(sale.Id);
                continue;
            }
            try
            {
                accepted.Add((await EnterAsync(actor, sale, ct)).Number);
            }
            catch (Exception e) when (e is AppException or DomainException)
            {
                await HoldAsync(actor, sale, e.Message, ct);
                rejected.Add(new OfflineRejectionDto(sale.Number, e.Message, SaleId: sale.Id, Held: true));
            }
            stored.Add(sale.Id);
        }
        return new OfflineUploadResult(accepted, duplicates, rejected, stored);
    }

    /// <summary>
    /// Trae desde un archivo las ventas hechas contra otro servidor: entran a la caja indicada,
    /// con la misma validación que la subida.
    /// </summary>
    public async Task<OfflineUploadResult> ImportAsync(Actor actor, OfflineImportRequest request, CancellationToken ct = default)
    {
        // Cajas, bodegas, cajeros y claves de operación son del otro servidor: aquí no significan nada.
        var result = await UploadAsync(actor, new OfflineUploadRequest(request.Sales.Select(s => s with
        {
            RegisterId = request.RegisterId, WarehouseId = null, CashierId = null, OperationKey = null, DraftId = null,
        }).ToList()), ct);
        audit.Add(new AuditEntry(clock.UtcNow, "offline.import", actor.UserId, null, actor.Terminal ?? "",
            $"{request.Origin}: {result.Accepted.Count} ventas importadas, {result.Duplicates.Count} repetidas, {result.Rejected.Count} retenidas"));
        await uow.SaveChangesAsync(ct);
        return result;
    }

    /// <summary>Sube la auditoría hecha sin red a la bitácora; un evento ya subido no se repite.</summary>
    public async Task<OfflineAuditUploadResult> UploadAuditAsync(Actor actor, OfflineAuditUploadRequest request, CancellationToken ct = default)
    {
        var ids = request.Events.Select(e => e.Id).ToList();
        var known = (await data.ListAsync(data.Query<AuditEntry>().Where(a => ids.Contains(a.Id)).Select(a => a.Id), ct)).ToHashSet();
        foreach (var e in request.Events.Where(e => known.Add(e.Id)))
        {
            var place = await AuditPlaces.AtAsync(data, e.RegisterId, e.OccurredUtc, ct);
            audit.Add(new AuditEntry(DateTime.SpecifyKind(e.OccurredUtc, DateTimeKind.Utc), e.Action, e.UserId, null,
                    actor.Terminal ?? "", $"{e.User} (sin conexión)")
                .With(place.Context(amount: e.Total,
                    items: e.Lines.Select(l => new AuditItem(l.Code, l.Name, l.Quantity, l.UnitPrice, Math.Round(l.Quantity * l.UnitPrice, 2))).ToList())
                    with { Offline = true, Id = e.Id }));
        }
        await uow.SaveChangesAsync(ct);
        return new OfflineAuditUploadResult(ids);
    }

    /// <summary>Las ventas retenidas; las resueltas, solo si se piden.</summary>
    public async Task<IReadOnlyList<OfflineHeldSaleDto>> HeldAsync(Actor actor, bool includeResolved, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        var rows = await data.ListAsync(data.Query<OfflineHeldSale>()
            .Where(h => includeResolved || h.Status != OfflineHeldStatus.Resolved).OrderByDescending(h => h.FirstUtc), ct);
        var registers = (await data.ListAsync(data.Query<CashRegister>(), ct)).ToDictionary(r => r.Id, r => r.Name);
        return rows.Select(h => ToDto(h, registers.GetValueOrDefault(h.RegisterId, ""))).ToList();
    }

    /// <summary>Intenta otra vez entrar la venta retenida; si vuelve a fallar, cuenta el intento.</summary>
    public async Task<OfflineHeldSaleDto> RetryHeldAsync(Actor actor, Guid id, CancellationToken ct = default)
    {
        actor.Require("sales.create");
        var held = await RequireHeldAsync(id, ct);
        if (held.Status == OfflineHeldStatus.Resolved)
            throw AppException.Conflict("offline.held_resolved", "Esta venta ya está resuelta.");
        var sale = JsonSerializer.Deserialize<OfflineSaleDto>(held.SaleJson, Json)!;
        try
        {
            await EnterAsync(actor, sale, ct);
        }
        catch (Exception e) when (e is AppException or DomainException)
        {
            await HoldAsync(actor, sale, e.Message, ct);
        }
        held = await RequireHeldAsync(id, ct);
        return ToDto(held, (await data.FindAsync<CashRegister>(held.RegisterId, ct))?.Name ?? "");
    }

    /// <summary>Da por resuelta una venta retenida (o revisada, la que entró con diferencias), con su nota.</summary>
    public async Task<OfflineHeldSaleDto> ResolveHeldAsync(Actor actor, Guid id, ResolveOfflineHeldRequest request, CancellationToken ct = default)
    {
        var held = await RequireHeldAsync(id, ct);
        if (!(actor.Has("sales.void") || held.Status == OfflineHeldStatus.Review && actor.Has("cash.close")))
            actor.Require("sales.void");
        held.Resolve(actor.UserId, actor.DisplayName, request.Note?.Trim() ?? "", clock.UtcNow);
        audit.Add(new AuditEntry(clock.UtcNow, "offline.held_resolved", actor.UserId, null, actor.Terminal ?? "",
            $"{held.Number}: {request.Note}"));
        await uow.SaveChangesAsync(ct);
        return ToDto(held, (await data.FindAsync<CashRegister>(held.RegisterId, ct))?.Name ?? "");
    }

    /// <summary>
    /// Entra la venta al libro por el cobro de la caja: un borrador con sus líneas a sus precios, cobrado
    /// tal como salió sin red, en el turno que estaba abierto a su hora. Todo o nada.
    /// </summary>
    private async Task<SaleDto> EnterAsync(Actor actor, OfflineSaleDto offline, CancellationToken ct)
    {
        var sale = await keys.RunOnceAsync(offline.OperationKey, OperationKind.Sale, actor, () => tx.RunAsync(async () =>
        {
            var place = await AuditPlaces.AtAsync(data, offline.RegisterId, offline.IssuedUtc, ct);
            var session = place.CashSessionId is { } sessionId
                ? await data.FindAsync<CashSession>(sessionId, ct)
                : await data.FirstOrDefaultAsync(data.Query<CashSession>()
                    .Where(s => s.RegisterId == offline.RegisterId && s.Status == CashSessionStatus.Open), ct);
            if (session is null)
                throw AppException.Conflict("offline.no_session", "La caja no tenía un turno abierto para esta venta: ábralo y reintente.");
            // Por su id, o por su código la que se vendió contra otro servidor (importada).
            var ids = offline.Lines.Select(l => l.ProductId).Distinct().ToList();
            var codes = offline.Lines.Select(l => l.Code).Distinct().ToList();
            var products = await data.ListAsync(data.Query<Product>().Where(p => ids.Contains(p.Id) || codes.Contains(p.Code)), ct);
            var taxIds = products.Select(p => p.TaxRateId).Distinct().ToList();
            var taxes = (await data.ListAsync(data.Query<TaxRate>().Where(t => taxIds.Contains(t.Id)), ct)).ToDictionary(t => t.Id);

            var draft = new SaleDraft(offline.RegisterId, session.Id, actor.UserId, (await reference.StartingCustomerAsync(ct)).CustomerId, clock.UtcNow);
            var lines = new List<PosService.OfflineLine>();
            foreach (var l in offline.Lines)
            {
                var product = products.FirstOrDefault(p => p.Id == l.ProductId) ?? products.FirstOrDefault(p => p.Code == l.Code)
                    ?? throw AppException.NotFound("product.not_found", $"El producto {l.Code} {l.Name} no existe en el servidor.");
                draft.AddProduct(product, l.Quantity, l.UnitPrice, clock.UtcNow, null, false, true);
                lines.Add(new PosService.OfflineLine(l.TaxPercent ?? taxes[product.TaxRateId].Percent,
                    l.LiquorTaxPerUnit ?? (product.HasLiquorTax ? product.LiquorTaxPerUnit : 0), l.Discount));
            }
            data.Add(draft);
            await uow.SaveChangesAsync(ct);

            var payments = offline.Payments.Select(p => new PaymentInput(p.Method, p.Amount, p.Tendered,
                ApprovalCode: p.Method == PayMethod.Card ? p.Reference : null, MethodId: p.MethodId, Reference: p.Reference)).ToList();
            return await pos.CheckoutAsync(actor, draft.Id, new CheckoutRequest(payments),
                new PosService.OfflineIssue(offline.Number, DateTime.SpecifyKind(offline.IssuedUtc, DateTimeKind.Utc), offline.Id,
                    session.Id, session.Status != CashSessionStatus.Open,
                    offline.WarehouseId ?? session.WarehouseId ?? await reference.SalesWarehouseIdAsync(session.BranchId, ct),
                    offline.CashierId ?? actor.UserId, offline.Cashier, lines), ct);
        }, ct), s => s.Id, ct, id => pos.GetSaleAsync(id, ct));

        // La venta en curso que la caja tenía en el servidor al caerse la red ya se cobró sin conexión.
        if (offline.DraftId is { } draftId)
            await pos.DropChargedDraftAsync(actor, draftId, sale.Id, ct);

        // Una venta fallida deja el contexto limpio: la retenida se lee de nuevo.
        var held = await HeldOfAsync(offline.Id, ct);
        // Entró, pero por otro total que el que cobró la caja: queda en revisión con la diferencia.
        var differences = sale.Total != offline.Total
            ? $"La caja cobró {offline.Total:N2} y el servidor calcula {sale.Total:N2}."
            : null;
        if (held is not null && differences is not null)
            held.EnteredWithDifferences(differences, $"Entró como {sale.Number}", clock.UtcNow);
        else if (held is not null)
            held.Resolve(actor.UserId, actor.DisplayName, $"Entró como {sale.Number}", clock.UtcNow);
        else if (differences is not null)
            data.Add(OfflineHeldSale.WithDifferences(offline.Id, offline.RegisterId, offline.Number, offline.IssuedUtc,
                offline.Cashier, offline.Total, JsonSerializer.Serialize(offline, Json), differences,
                $"Entró como {sale.Number}", actor.UserId, clock.UtcNow));
        await uow.SaveChangesAsync(ct);
        return sale;
    }

    /// <summary>Retiene la venta que no entró, o le suma un intento si ya estaba retenida.</summary>
    private async Task HoldAsync(Actor actor, OfflineSaleDto sale, string reason, CancellationToken ct)
    {
        var held = await HeldOfAsync(sale.Id, ct);
        if (held is null)
            data.Add(new OfflineHeldSale(sale.Id, sale.RegisterId, sale.Number, DateTime.SpecifyKind(sale.IssuedUtc, DateTimeKind.Utc),
                sale.Cashier, sale.Total, JsonSerializer.Serialize(sale, Json), reason, actor.UserId, clock.UtcNow));
        else
            held.Failed(reason, clock.UtcNow);
        audit.Add(new AuditEntry(clock.UtcNow, "offline.held", actor.UserId, null, actor.Terminal ?? "", $"{sale.Number}: {reason}"));
        await uow.SaveChangesAsync(ct);
    }

    private Task<OfflineHeldSale?> HeldOfAsync(Guid offlineId, CancellationToken ct) =>
        data.FirstOrDefaultAsync(data.Query<OfflineHeldSale>().Where(h => h.OfflineSourceId == offlineId), ct);

    private async Task<OfflineHeldSale> RequireHeldAsync(Guid id, CancellationToken ct) =>
        await data.FindAsync<OfflineHeldSale>(id, ct)
            ?? throw AppException.NotFound("offline.held_not_found", "Venta retenida no encontrada.");

    private static OfflineHeldSaleDto ToDto(OfflineHeldSale h, string registerName)
    {
        var sale = JsonSerializer.Deserialize<OfflineSaleDto>(h.SaleJson, Json);
        return new OfflineHeldSaleDto(h.Id, h.RegisterId, registerName, h.Number, h.IssuedUtc, h.Cashier, h.Total, h.Reason,
            h.Attempts, h.FirstUtc, h.LastUtc, (OfflineHeldState)h.Status, h.ResolvedByName, h.ResolvedUtc, h.Resolution,
            sale?.Lines ?? [], sale?.Payments ?? []);
    }
}
