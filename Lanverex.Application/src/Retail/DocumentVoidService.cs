using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Catalog;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;

namespace Lanverex.Application.Retail;

/// <summary>
/// Anulación de documentos: el ajuste, el comprobante (entrada o salida) y la producción dejan
/// el movimiento inventario como si nunca hubiera ocurrido, con motivo obligatorio y auditada.
/// La operación sólo anula cuando todavía se puede deshacer limpiamente: si la mercancía ya salió
/// del saldo, se rechaza. Lo que el documento movió de caja o de cuenta, lo deshace (egreso o
/// reintegro en el turno, movimientos en la cuenta del cliente o del proveedor).
/// </summary>
public sealed class DocumentVoidService(
    IDataStore data, IUnitOfWork uow, ITransactionRunner tx, IAuditLog audit, IClock clock, AuthorizationGuard guard, InventoryService inventory)
{
    /// <summary>
    /// This key is used both as the audit action and as the audit key for the permission checks.
    /// </summary>
    public const string AuditVoided = "documents.voided";

    /// <summary>Documentos anulados, más recientes primero.</summary>
    public async Task<IReadOnlyList<DocumentVoidDto>> ListAsync(VoidKind kind, CancellationToken ct = default)
    {
        // VoidKind and VoidableDocument keep matching numbers; the kind is turned into the column's
        // enum before the query, which cannot convert one enum into the other.
        var stored = (VoidableDocument)kind;
        var voids = await data.ListAsync(data.Query<DocumentVoid>().Where(v => v.Kind == stored).OrderByDescending(v => v.VoidedUtc), ct);
        var users = await inventory.UserNamesAsync(ct);
        return voids.Select(v => ToDto(v, users)).ToList();
    }

    public async Task<DocumentVoidDto> VoidAsync(Actor actor, VoidDocumentRequest request, CancellationToken ct = default)
    {
        // Whitespace-only reasons are rejected here, and the stored reason is trimmed below.
        if (string.IsNullOrWhiteSpace(request.Reason))
            throw new AppException(AppErrorKind.Validation, "void.reason_required", "Indique por qué se anula.");

        var id = await tx.RunAsync(async () =>
        {
            // The duplicate check runs inside the same RunAsync call that writes the void record.
            var stored = (VoidableDocument)request.Kind;
            if (await data.AnyAsync(data.Query<DocumentVoid>().Where(v => v.Kind == stored && v.DocumentId == request.Id), ct))
                throw AppException.Conflict("void.already", "Ese documento ya está anulado.");

            var reason = request.Reason.Trim();
            // Each handler returns the number stored on the void record, the authorizing user, and
            // a cash note that is appended to the audit text (empty when no cash moved).
            var (number, authorizedBy, caja) = request.Kind switch
            {
                VoidKind.Adjustment => await VoidAdjustmentAsync(actor, request, reason, ct),
                VoidKind.Voucher => await VoidVoucherAsync(actor, request, reason, ct),
                VoidKind.Production => await VoidProductionAsync(actor, request, reason, ct),
                VoidKind.SupplierPayment => await VoidSupplierPaymentAsync(actor, request, reason, ct),
                VoidKind.ManualDebt => await VoidManualDebtAsync(actor, request, reason, ct),
                VoidKind.CashReceipt => await VoidReceiptAsync(actor, request, reason, ct),
                _ => throw new AppException(AppErrorKind.Validation, "void.kind", "Ese documento no se anula.")
            };

            var voidDoc = new DocumentVoid((VoidableDocument)request.Kind, request.Id, number, reason, actor.UserId, authorizedBy, clock.UtcNow);
            data.Add(voidDoc);
            audit.Add(new AuditEntry(clock.UtcNow, AuditVoided, actor.UserId, authorizedBy, actor.Terminal,
                $"{number} anulado: {reason}{caja}"));
            await uow.SaveChangesAsync(ct);
            return voidDoc.Id;
        }, ct);

        // The record is read back after the transaction so the result can carry user names.
        var doc = await data.FirstOrDefaultAsync(data.Query<DocumentVoid>().Where(v => v.Id == id), ct)!;
        var users = await inventory.UserNamesAsync(ct);
        return ToDto(doc, users);
    }

    /// <summary>
    /// Revierte el movimiento inventario de un documento, movimiento a movimiento: lo que estaba
    /// entrando sale (sólo si todavía está en el saldo), lo que estaba saliendo vuelve a entrar al
    /// costo original. Cada movimiento se anula sobre su propio lote.
    /// </summary>
    private async Task ReverseMovementsAsync(Actor actor, Guid documentId, string number, string reason, CancellationToken ct)
    {
        // Movements of type Void also carry this document's id, because the reversal below passes
        // documentId. Excluding them, and zero quantities, limits the set to the document's own
        // movements.
        var movements = await data.ListAsync(data.Query<StockMovement>()
            .Where(m => m.DocumentId == documentId && m.Quantity != 0m
                && m.Type != MovementType.Void),
            ct);
        if (movements.Count == 0)
            throw AppException.Conflict("void.no_movements", $"{number} no movió inventario.");

        // Los productos con series no se anulan: se corrigen con un documento nuevo.
        var productIds = movements.Select(m => m.ProductId).Distinct().ToList();
        var products = await data.ListAsync(data.Query<Product>().Where(p => productIds.Contains(p.Id)), ct);
        var byProduct = products.ToDictionary(p => p.Id);

        // A single serial-tracked product rejects the whole document; nothing is reversed.
        if (movements.Select(m => byProduct[m.ProductId]).FirstOrDefault(p => p.TracksSerials) is { } serializado)
            throw AppException.Conflict("void.serials",
                $"{serializado.Name} lleva series: corrija con un documento nuevo en lugar de anular {number}.");

        // Verificación previa de todo el conjunto: una anulación a medias dejaría el documento
        // partido entre inventario y caja.
        foreach (var g in movements.Where(m => m.Quantity > 0m).GroupBy(m => (m.ProductId, m.WarehouseId)))
        {
            var enMano = (await data.ListAsync(data.Query<StockLevel>()
                .Where(s => s.ProductId == g.Key.ProductId && s.WarehouseId == g.Key.WarehouseId)
                .Select(s => s.Quantity), ct))
                .Sum();
            var creado = g.Sum(m => m.Quantity);
            if (creado > enMano)
                throw AppException.Conflict("void.stock",
                    $"De {byProduct[g.Key.ProductId].Name} entraron {creado:0.###} con {number} y hay {Math.Max(0m, enMano):0.###} en la bodega: ya salió parte, no se puede anular.");
        }

        var key = $"Anulación de {number}: {reason}";
        // Outflows (negative quantities) are reversed first, so stock they put back is already in
        // the balance before any inflow of the same product and warehouse is taken out again.
        foreach (var m in movements.OrderBy(m => m.Quantity))
        {
            var product = byProduct[m.ProductId];
            if (m.Quantity > 0m)
                // Anular la entrada = sacarla otra vez del saldo de su bodega.
                await inventory.RecordAsync(product, m.WarehouseId, MovementType.Void, -m.Quantity,
                    null, number, documentId, key, actor.UserId, ct,
                    new StockOptions(null, null, m.LotId, null, null, null, null, new ReturnToSupplier(m.UnitCost, number), null));
            else
                // Anular una salida = devolver al saldo, al mismo costo que salió.
                await inventory.RecordAsync(product, m.WarehouseId, MovementType.Void, -m.Quantity,
                    m.UnitCost, number, documentId, key, actor.UserId, ct,
                    new StockOptions(null, null, m.LotId, null, null, null, null, null, null));
        }
    }

    private async Task<(string Number, Guid? AuthorizedBy, string Caja)> VoidSupplierPaymentAsync(Actor actor, VoidDocumentRequest r, string reason, CancellationToken ct)
    {
        var authorizedBy = await guard.RequireAsync(actor, "purchases.manage", r.AuthorizationId, AuditVoided, ct);
        var payment = await data.FirstOrDefaultAsync(data.Query<SupplierPayment>().Where(p => p.Id == r.Id), ct)
            ?? throw AppException.NotFound("void.not_found", "Pago no encontrado.");

        data.Add(new SupplierAccountEntry(payment.SupplierId, clock.UtcNow, SupplierEntryKind.PaymentReversal,
            payment.Amount, payment.Number, payment.Id, null, null, actor.UserId));

        var caja = "";
        if (payment.CashSessionId is { } original)
        {
            var session = await OpenSessionAsync(original, r.RegisterId, ct);
            // The original payment took cash out of the drawer, so the void records it as income.
            data.Add(new CashMovement(session.Id, CashMovementType.In, payment.Amount,
                $"Anulación del pago {payment.Number}", actor.UserId, actor.DisplayName, clock.UtcNow, true));
            // Only payments tied to a cash session touch the drawer; others only reverse the
            // supplier account.
            caja = $" — {payment.Amount:N0} en efectivo vuelven a la caja";
        }
        return (payment.Number, authorizedBy, caja);
    }

    // Una deuda manual se revierte en la cuenta del proveedor (lo que debemos) o del cliente
    // (lo que nos deben), con el permiso que corresponde a cada lado.
    private async Task<(string Number, Guid? AuthorizedBy, string Caja)> VoidManualDebtAsync(Actor actor, VoidDocumentRequest r, string reason, CancellationToken ct)
    {
        var debt = await data.FirstOrDefaultAsync(data.Query<ManualDebt>().Where(d => d.Id == r.Id), ct)
            ?? throw AppException.NotFound("void.not_found", "Deuda no encontrada.");
        // The permission depends on the debt's side, so the debt must be loaded before the check.
        var authorizedBy = await guard.RequireAsync(actor,
            debt.Side == ManualDebtSide.Payable ? "purchases.manage" : "sales.credit",
            r.AuthorizationId, AuditVoided, ct);

        // A payable is reversed on the supplier account, and the other side on the customer account.
        // Neither side moves cash.
        if (debt.Side == ManualDebtSide.Payable)
        {
            data.Add(new SupplierAccountEntry(debt.PartyId, clock.UtcNow, SupplierEntryKind.Correction,
                debt.Amount, debt.Number, debt.Id, debt.Reference, null, actor.UserId));
            return (debt.Number, authorizedBy, "");
        }

        data.Add(new AccountEntry(debt.PartyId, clock.UtcNow, AccountEntryKind.ChargeReversal,
            debt.Amount, debt.Number, debt.Id, null, actor.UserId));
        return (debt.Number, authorizedBy, "");
    }

    /// <summary>Un abono a la cuenta de un cliente: reintegra a su deuda lo que se aplicó y, si
    /// entró en efectivo, saca de la caja lo cobrado. Los recibos de un apartado o de una venta
    /// de tarjeta se deshacen por el documento que los originó, no por separado.</summary>
    private async Task<(string Number, Guid? AuthorizedBy, string Caja)> VoidReceiptAsync(Actor actor, VoidDocumentRequest r, string reason, CancellationToken ct)
    {
        var authorizedBy = await guard.RequireAsync(actor, "sales.credit", r.AuthorizationId, AuditVoided, ct);
        var receipt = await data.FirstOrDefaultAsync(data.Query<CashReceipt>().Where(x => x.Id == r.Id), ct)
            ?? throw AppException.NotFound("void.not_found", "Recibo no encontrado.");
        // Only account-charge receipts with a customer are voided here. Every other case is
        // rejected, and the message depends on whether the purpose is CustomerOrder.
        if (receipt.Purpose != ReceiptPurpose.CreditPayment || receipt.CustomerId is not { } customerId)
            throw AppException.Conflict("void.receipt_purpose", receipt.Purpose == ReceiptPurpose.LayawayPayment
                ? "El abono a un apartado se deshace anulando el apartado."
                : "La venta de una tarjeta regalo se deshace anulando la tarjeta.");

        data.Add(new AccountEntry(customerId, clock.UtcNow, AccountEntryKind.PaymentReversal,
            receipt.Amount, receipt.Number, receipt.Id, null, actor.UserId));

        var caja = "";
        if (receipt.Method == PaymentMethod.Cash)
        {
            var session = await OpenSessionAsync(receipt.CashSessionId, r.RegisterId, ct);
            // The receipt brought cash in, so the void records it as an expense.
            data.Add(new CashMovement(session.Id, CashMovementType.Out, receipt.Amount,
                $"Anulación del abono {receipt.Number}", actor.UserId, actor.DisplayName, clock.UtcNow, true));
            caja = $" — {receipt.Amount:N0} en efectivo salen de la caja";
        }
        return (receipt.Number, authorizedBy, caja);
    }

    /// <summary>El turno al que debe afectar la anulación: el original mientras siga abierto (el
    /// ingreso se revierte donde entró); si ya se cerró, el abierto de la caja indicada o de la
    /// caja original; error si no hay ninguno.</summary>
    private async Task<CashSession> OpenSessionAsync(Guid originalSessionId, Guid? registerId, CancellationToken ct)
    {
        var original = await data.FirstOrDefaultAsync(
            data.Query<CashSession>().Where(s => s.Id == originalSessionId), ct);
        // An open original session always wins, even if a different register was requested.
        if (original != null && original.Status == CashSessionStatus.Open) return original;

        // The requested register takes precedence over the original session's register.
        var register = registerId ?? original?.RegisterId;
        return await data.FirstOrDefaultAsync(
            data.Query<CashSession>().Where(s => s.RegisterId == register && s.Status == CashSessionStatus.Open), ct)
            ?? throw AppException.Conflict("void.no_session", "El turno del documento ya se cerró: abra el turno de la caja (o elija otra con turno abierto) para mover el efectivo.");
    }

    private async Task<(string Number, Guid? AuthorizedBy, string Caja)> VoidAdjustmentAsync(
        Actor actor, VoidDocumentRequest r, string reason, CancellationToken ct)
    {
        // The permission check runs before the adjustment is looked up.
        var authorizedBy = await guard.RequireAsync(actor, "inventory.manage", r.AuthorizationId, AuditVoided, ct);
        var doc = await data.FirstOrDefaultAsync(data.Query<InventoryAdjustment>().Where(a => a.Id == r.Id), ct)
            ?? throw AppException.NotFound("void.not_found", "Ajuste no encontrado.");
        await ReverseMovementsAsync(actor, doc.Id, doc.Number, reason, ct);
        return (doc.Number, authorizedBy, "");
    }

    private async Task<(string Number, Guid? AuthorizedBy, string Caja)> VoidVoucherAsync(
        Actor actor, VoidDocumentRequest r, string reason, CancellationToken ct)
    {
        var authorizedBy = await guard.RequireAsync(actor, "inventory.manage", r.AuthorizationId, AuditVoided, ct);
        var doc = await data.FirstOrDefaultAsync(data.Query<InventoryVoucher>().Where(v => v.Id == r.Id), ct)
            ?? throw AppException.NotFound("void.not_found", "Comprobante no encontrado.");
        // The typed number is trimmed and compared ignoring case; a missing value counts as empty
        // and fails.
        if (!string.Equals((r.ConfirmNumber ?? "").Trim(), doc.Number, StringComparison.OrdinalIgnoreCase))
            throw new AppException(AppErrorKind.Validation, "void.confirm_number",
                $"Escriba el número del comprobante ({doc.Number}) para confirmar la anulación.");
        await ReverseMovementsAsync(actor, doc.Id, doc.Number, reason, ct);
        return (doc.Number, authorizedBy, "");
    }

    private async Task<(string Number, Guid? AuthorizedBy, string Caja)> VoidProductionAsync(
        Actor actor, VoidDocumentRequest r, string reason, CancellationToken ct)
    {
        var authorizedBy = await guard.RequireAsync(actor, "inventory.production", r.AuthorizationId, AuditVoided, ct);
        var doc = await data.FirstOrDefaultAsync(data.Query<ProductionBatch>().Where(b => b.Id == r.Id), ct)
            ?? throw AppException.NotFound("void.not_found", "Producción no encontrada.");
        await ReverseMovementsAsync(actor, doc.Id, doc.Number, reason, ct);
        return (doc.Number, authorizedBy, "");
    }

    /// <summary>
    /// An unknown voiding user maps to an empty name, but an unknown authorizer maps to null.
    /// </summary>
    private static DocumentVoidDto ToDto(DocumentVoid v, Dictionary<Guid, string> users) => new(
        (VoidKind)v.Kind, v.DocumentId, v.Number, v.Reason,
        users.GetValueOrDefault(v.UserId, ""),
        v.AuthorizedById is { } a ? users.GetValueOrDefault(a) : null,
        v.VoidedUtc);
}
