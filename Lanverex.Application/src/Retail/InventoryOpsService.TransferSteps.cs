using System.Linq.Expressions;
using System.Threading.Tasks;
using Lanverex.Application.Abstractions;
using Lanverex.Contracts;
using Lanverex.Domain.Auditing;
using Lanverex.Domain.Cash;
using Lanverex.Domain.Common;
using Lanverex.Domain.Inventory;
using Lanverex.Domain.Sales;
using Lanverex.Domain.Users;
using Entity = Lanverex.Domain.Common.Entity;

namespace Lanverex.Application.Retail;

public sealed partial class InventoryOpsService
{
    /// <summary>Vendedor que envía o recibe el traslado, validado contra la sede de la bodega.</summary>
    private async Task<Seller?> TransferSellerAsync(Guid? sellerId, Guid warehouseId, bool sending, bool fromIntegration, CancellationToken ct)
    {
        var business = await _reference.BusinessAsync(ct);
        // A seller given explicitly is validated even when seller mode is off.
        if (sellerId is Guid id)
        {
            var seller = await _data.FirstOrDefaultAsync(_data.Query<Seller>().Where(s => s.Id == id && s.DeletedUtc == null), ct);
            if (seller is null || !seller.IsActive)
                throw new AppException(AppErrorKind.Validation, "transfer.seller_inactive", "Ese vendedor ya no está activo. Elija otro.");
            // The warehouse branch is only looked up when the seller has a branch list. With no
            // list, or a warehouse without a branch, any active seller passes.
            var branchId = seller.BranchIds is not null
                ? await _data.FirstOrDefaultAsync(_data.Query<Domain.Inventory.Warehouse>().Where(w => w.Id == warehouseId).Select(w => (Guid?)w.BranchId), ct)
                : null;
            if (branchId is Guid b && !seller.WorksAt(b))
                throw new AppException(AppErrorKind.Validation, "transfer.seller_branch",
                    $"{seller.Name} no atiende en la sede que {(sending ? "envía" : "recibe")} el traslado. Elija otro vendedor.");
            return seller;
        }
        // Con el modo vendedor activo, el traslado exige vendedor salvo que venga de una integración.
        if (business.SellerMode == SellerMode.Required && !fromIntegration)
            throw new AppException(AppErrorKind.Validation, sending ? "transfer.seller_required" : "transfer.receiver_seller_required",
                sending ? "Elija el vendedor que envía el traslado." : "Elija el vendedor que recibe el traslado.");
        return null;
    }

    /// <summary>Vendedores activos a los que se les puede atribuir un traslado.</summary>
    public async Task<PosSellersDto> GetTransferSellersAsync(Actor actor, Guid warehouseId, CancellationToken ct = default)
    {
        // Either transfer or receive permission is enough to list sellers.
        if (!actor.Has("inventory.transfers")) actor.Require("inventory.receive");
        var business = await _reference.BusinessAsync(ct);
        var sellers = await _data.ListAsync(_data.Query<Seller>().Where(s => s.DeletedUtc == null && s.IsActive).OrderBy(s => s.Name), ct);
        var branchId = await _data.FirstOrDefaultAsync(_data.Query<Domain.Inventory.Warehouse>().Where(w => w.Id == warehouseId).Select(w => w.BranchId), ct);
        // When the warehouse has no branch, every active seller is offered.
        if (branchId is Guid b)
            sellers = sellers.Where(s => s.WorksAt(b)).ToList();
        return new PosSellersDto(
            (SellerModeKind)business.SellerMode,
            sellers.Select(s => new SellerOptionDto(s.Id, s.Code, s.Name)).ToList());
    }

    /// <summary>El receptor acepta la mercancía y entra a la bodega destino.</summary>
    public async Task<TransferDto> ReceiveTransferAsync(Actor actor, Guid id, ReceiveTransferRequest? r = null, CancellationToken ct = default, bool fromIntegration = false) => await CloseTransferAsync(actor, id, false, ct, r?.SellerId, fromIntegration);

    public async Task<TransferDto> RejectTransferAsync(Actor actor, Guid id, RejectTransferRequest r, CancellationToken ct = default)
    {
        await _tx.RunAsync<int>(async () =>
        {
            var transfer = await LockTransferAsync(id, ct);
            // Rejecting needs no permission beyond being a valid receiver. Stock is not moved
            // here.
            await RequireReceiverAsync(actor, transfer, ct);
            // El rechazo es solo una alerta hasta que el origen lo acepta: la mercancía sigue en tránsito.
            transfer.Reject(actor.UserId, r.Reason, _clock.UtcNow);
            _audit.Add(new AuditEntry(_clock.UtcNow, "inventory.transfer_rejected", actor.UserId, null, actor.Terminal, $"{transfer.Number}: {transfer.RejectReason}"));
            await _uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        // Read after the transaction commits, so the result reflects the saved state.
        var dto = await RequireTransferAsync(id, ct);
        return (await ToDtosAsync([dto], ct))[0];
    }

    /// <summary>El origen corrige un traslado rechazado: devuelve lo ya sacado de su bodega y reenvía con los datos nuevos, sin duplicar el número.</summary>
    public async Task<TransferDto> ResendTransferAsync(Actor actor, Guid id, TransferRequest r, CancellationToken ct = default)
    {
        actor.Require("inventory.transfers");
        // The request is validated before the transaction opens, so bad input takes no lock.
        ValidateSend(r);
        await _tx.RunAsync<int>(async () =>
        {
            var transfer = await LockTransferAsync(id, ct);
            if (transfer.Status != TransferStatus.Rejected)
                throw AppException.Conflict("transfer.not_rejected", "Solo se corrige un traslado rechazado.");
            // Both the current and the requested origin must be within the actor's warehouses, so
            // a resend cannot move stock out of an unreachable warehouse.
            await _sites.RequireWarehouseAsync(actor, transfer.FromWarehouseId, ct);
            await _sites.RequireWarehouseAsync(actor, r.FromWarehouseId, ct);
            var transferSeller = await TransferSellerAsync(r.SellerId, r.FromWarehouseId, sending: true, fromIntegration: false, ct);
            // La mercancía se reparte con las cantidades nuevas: se devuelve lo ya descontado antes de tocar la bodega.
            await ReceiveTransferLinesAsync(transfer, transfer.FromWarehouseId, "Traslado corregido", actor, ct);
            transfer.Revise(r.FromWarehouseId, r.ToWarehouseId, r.Notes, _clock.UtcNow);
            transfer.SetSentSeller(transferSeller?.Id, transferSeller?.Name);
            // The revised header is saved before the lines are sent again.
            await _uow.SaveChangesAsync(ct);
            await DispatchTransferLinesAsync(r, transfer, actor, ct);
            _audit.Add(new AuditEntry(_clock.UtcNow, "inventory.transfer_resent", actor.UserId, null, actor.Terminal, $"{transfer.Number}"));
            await _uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        var dto = await RequireTransferAsync(id, ct);
        return (await ToDtosAsync([dto], ct))[0];
    }

    /// <summary>El origen anula un traslado todavía en tránsito: devuelve la mercancía a su bodega.</summary>
    public async Task<TransferDto> CancelTransferAsync(Actor actor, Guid id, CancellationToken ct = default) => await CloseTransferAsync(actor, id, true, ct);

    /// <summary>Devuelve un traslado ya recibido: crea uno nuevo de vuelta con las mismas líneas, sin editar el original.</summary>
    public async Task<TransferDto> ReturnTransferAsync(Actor actor, Guid id, ReturnTransferRequest r, CancellationToken ct = default)
    {
        actor.Require("inventory.transfers");
        if (string.IsNullOrWhiteSpace(r.Reason))
            throw new AppException(AppErrorKind.Validation, "transfer.return_reason_required", "Escriba por qué devuelve el traslado.");
        var newId = await _tx.RunAsync(async () =>
        {
            var original = await LockTransferAsync(id, ct);
            // A null confirmation counts as empty. It is trimmed and compared without regard to
            // case, so " t-7" matches "T-7".
            if (!string.Equals((r.ConfirmNumber ?? "").Trim(), original.Number, StringComparison.OrdinalIgnoreCase))
                throw new AppException(AppErrorKind.Validation, "transfer.confirm_number", $"Escriba el número del traslado ({original.Number}) para confirmar la devolución.");
            // Checked after the lock, so a concurrent cancel or return is seen before anything is
            // created.
            if (original.Status != TransferStatus.Received)
                throw AppException.Conflict("transfer.not_received", "Solo se devuelve un traslado recibido; uno en tránsito se anula.");
            var note = ReturnNote(original.Number);
            // El traslado de vuelta se crea en un commit aparte del cierre del original: sin este candado, dos
            // devoluciones seguidas pasan el chequeo y crean dos traslados, y la bodega pierde stock como si
            // hubieran salido dos veces. El candado cierra el chequeo y el envío juntos, igual que el traslado.
            var existing = await _data.FirstOrDefaultAsync(
                _data.Query<StockTransfer>().Where(t => t.Notes == note && t.Status != TransferStatus.Cancelled).Select(t => t.Number), ct);
            if (existing is not null)
                throw AppException.Conflict("transfer.already_returned", $"El traslado {original.Number} ya se devolvió con el traslado {existing}. Si falta devolver algo más, haga un traslado nuevo.");
            // El mismo producto repetido en dos líneas del original se suma en una sola al revertir.
            var lines = original.Lines
                .GroupBy(l => l.ProductId)
                .Select(g =>
                {
                    // Example: lines A×3 with serials "S1,S2" and A×2 with "S3" become one line
                    // A×5 with [S1, S2, S3]. When no line has serials, null is passed.
                    var qty = g.Sum(l => l.Quantity);
                    var ser = g.SelectMany(l => (l.Serials ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)).ToList();
                    return new TransferLineInput(g.Key, qty, ser.Count > 0 ? ser : null);
                })
                .ToList();
            // Origin and destination are swapped, so the goods leave the warehouse that received
            // them.
            var request = new TransferRequest(original.ToWarehouseId, original.FromWarehouseId, note, lines, r.SellerId);
            var back = await SendCoreAsync(actor, request, false, ct);
            // Set after SendCoreAsync creates the transfer. It is persisted by the save below, in
            // the same transaction.
            back.SetReturnReason(r.Reason);
            _audit.Add(new AuditEntry(_clock.UtcNow, "inventory.transfer_returned", actor.UserId, null, actor.Terminal, $"{original.Number} devuelto con {back.Number}: {back.ReturnReason}"));
            await _uow.SaveChangesAsync(ct);
            return back.Id;
        }, ct);
        var dto = await RequireTransferAsync(newId, ct);
        return (await ToDtosAsync([dto], ct))[0];
    }

    private static string ReturnNote(string number) => "Devolución del traslado " + number;

    private async Task<TransferDto> CloseTransferAsync(Actor actor, Guid id, bool cancel, CancellationToken ct, Guid? sellerId = null, bool fromIntegration = false)
    {
        await _tx.RunAsync<int>(async () =>
        {
            var transfer = await LockTransferAsync(id, ct);
            if (cancel)
            {
                actor.Require("inventory.transfers");
                await _sites.RequireWarehouseAsync(actor, transfer.FromWarehouseId, ct);
            }
            else await RequireReceiverAsync(actor, transfer, ct);

            // Anular desde el aviso de rechazado acepta el rechazo: vuelve igual a la bodega, pero queda
            // registrado como rechazo aceptado y no como anulación voluntaria.
            var wasRejected = transfer.Status == TransferStatus.Rejected;
            if (cancel) transfer.MarkCancelled(actor.UserId, _clock.UtcNow);
            else
            {
                // Si el modo vendedor está activo, quien recibe la mercancía se registra.
                var seller = await TransferSellerAsync(sellerId, transfer.ToWarehouseId, false, fromIntegration, ct);
                transfer.MarkReceived(actor.UserId, _clock.UtcNow, seller?.Id, seller?.Name);
            }
            // Cancelling or accepting a rejection puts the goods back in the origin. Receiving
            // puts them into the destination.
            await ReceiveTransferLinesAsync(transfer, cancel ? transfer.FromWarehouseId : transfer.ToWarehouseId, cancel ? (wasRejected ? "Rechazo de traslado aceptado" : "Traslado anulado") : "Traslado recibido", actor, ct);
            _audit.Add(new AuditEntry(_clock.UtcNow, cancel ? (wasRejected ? "inventory.transfer_rejection_accepted" : "inventory.transfer_cancelled") : "inventory.transfer_received", actor.UserId, null, actor.Terminal, transfer.Number + (transfer.ReceivedSellerName is { } receiver ? " · recibe " + receiver : "")));
            await _uow.SaveChangesAsync(ct);
            return 0;
        }, ct);
        var dto = await RequireTransferAsync(id, ct);
        return (await ToDtosAsync([dto], ct))[0];
    }

    /// <summary>Recibir y rechazar exigen estar en la sede destino.</summary>
    private async Task RequireReceiverAsync(Actor actor, StockTransfer transfer, CancellationToken ct)
    {
        // Users with transfer permission are checked against their warehouse scope. Users with
        // only receive permission are checked by branch below.
        if (actor.Has("inventory.transfers"))
        {
            if (!(await _sites.ForAsync(actor, ct)).AllowsWarehouse(transfer.ToWarehouseId))
                throw AppException.Forbidden("transfer.other_branch", "Este traslado va para otra sede: lo acepta o lo rechaza alguien de esa sede.");
            return;
        }
        actor.Require("inventory.receive");
        var branch = await _data.FirstOrDefaultAsync(_data.Query<Domain.Inventory.Warehouse>().Where(w => w.Id == transfer.ToWarehouseId).Select(w => w.BranchId), ct);
        // Desde una terminal cuenta la sede de su caja; si no, las sedes que el usuario puede usar.
        var device = await DeviceBranchAsync(actor, ct);
        // A terminal's register branch overrides the user's branches. If the destination warehouse
        // has no branch, or the user row is missing, the receiver is refused.
        bool atHome = device.HasValue ? device == branch : (await _data.FirstOrDefaultAsync(_data.Query<User>().Where(u => u.Id == actor.UserId), ct)) is { } user && branch is { } mine && user.CanUseBranch(mine);
        if (!atHome)
            throw AppException.Forbidden("transfer.other_branch", "Este traslado va para otra sede: lo acepta o lo rechaza alguien de esa sede.");
    }

    /// <summary>Sede de la caja asignada a la terminal del actor; null sin terminal o sin caja.</summary>
    private async Task<Guid?> DeviceBranchAsync(Actor actor, CancellationToken ct)
    {
        // Returns null without a terminal, without an assigned register, or when the register is
        // deleted.
        if (!actor.TerminalId.HasValue) return null;
        var register = await _data.FirstOrDefaultAsync(
            _data.Query<RegisteredTerminal>().Where(t => t.Id == actor.TerminalId).Select(t => t.RegisterId), ct);
        if (register is not Guid rid) return null;
        return await _data.FirstOrDefaultAsync(
            _data.Query<CashRegister>().Where(r => r.Id == rid && r.DeletedUtc == null).Select(r => r.BranchId), ct);
    }

    /// <summary>
    /// Avisos de traslado para el usuario. Como receptor: mercancía entrante de su sede (en tránsito).
    /// Como origen: sus propios traslados rechazados pendientes de corrección.
    /// </summary>
    public async Task<IReadOnlyList<TransferNoticeDto>> GetTransferNoticesAsync(Actor actor, CancellationToken ct = default)
    {
        var list = new List<StockTransfer>();
        if (actor.Has("inventory.receive") || actor.Has("inventory.transfers"))
        {
            // Solo desde una terminal: la mercancía que llega a la sede de su caja.
            var device = await DeviceBranchAsync(actor, ct);
            // Without a terminal's register branch, no incoming notices are shown, even with
            // permission.
            if (device is Guid homeBranch)
            {
                var targets = await _data.ListAsync(
                    _data.Query<Domain.Inventory.Warehouse>().Where(w => w.BranchId == homeBranch).Select(w => w.Id), ct);
                // At most 20 incoming transfers, oldest first.
                list.AddRange(await _data.ListAsync(
                    _data.Query<StockTransfer>().Where(t => t.Status == TransferStatus.InTransit && targets.Contains(t.ToWarehouseId))
                        .OrderBy(t => t.SentUtc)
                        .Take(20), ct));
            }
        }
        // Rejected notices need no permission and cover only transfers the actor sent. They are
        // capped at 20, oldest rejection first.
        list.AddRange(await _data.ListAsync(
            _data.Query<StockTransfer>().Where(t => t.Status == TransferStatus.Rejected && t.SentById == actor.UserId)
                .OrderBy(t => t.RejectedUtc)
                .Take(20), ct));
        if (list.Count == 0)
            return [];
        var dtos = await ToDtosAsync(list.DistinctBy(t => t.Id).ToList(), ct);
        // A rejected transfer with no rejection time or rejector falls back to its send time and
        // an empty name.
        return dtos.Select(t => t.Status == TransferState.Rejected
            ? new TransferNoticeDto(t.Id, t.Number, TransferNoticeKind.Rejected, t.From, t.To, t.RejectedUtc ?? t.SentUtc, t.RejectedBy ?? "", t.RejectReason)
            : new TransferNoticeDto(t.Id, t.Number, TransferNoticeKind.Incoming, t.From, t.To, t.SentUtc, t.SentBy, t.Notes)).ToList();
    }
}
