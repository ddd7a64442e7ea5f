/*
 * Models a transfer of goods between two warehouses as a small state machine. It starts InTransit
 * and gets lines through AddLine. The destination then either accepts it with MarkReceived or
 * refuses it with Reject and a reason. A rejected transfer can be revised in place, which returns
 * it to InTransit, bumps Resends and empties the lines for reloading. Both InTransit and Rejected
 * transfers can be cancelled. Lines keep snapshots of product code, name and unit cost, plus an
 * optional lot and serials text.
 */
using Lanverex.Domain.Catalog;

namespace Lanverex.Domain.Inventory;

/// <summary>Movimiento de mercadería de una bodega a otra, confirmado con acuse.</summary>
public class StockTransfer : Common.Entity
{
    /// <summary>
    /// Only AddLine appends to this list and only Revise clears it; outside code sees it read-only
    /// through Lines.
    /// </summary>
    private readonly List<StockTransferLine> _lines = [];

    /// <summary>
    /// Sets only Number so the non-nullable string is not null; every other member keeps its
    /// default value.
    /// </summary>
    private StockTransfer()
    {
        Number = string.Empty;
    }

    public StockTransfer(string number, Guid fromWarehouseId, Guid toWarehouseId, DateTime sentUtc,
        string? notes, Guid userId)
    {
        // The check runs before any field is assigned, so a failing call builds no object; Revise
        // applies the same rule.
        if (fromWarehouseId == toWarehouseId)
            throw new Common.DomainException("transfer.same_warehouse",
                "El origen y el destino deben ser bodegas distintas.");
        Number = number;
        FromWarehouseId = fromWarehouseId;
        ToWarehouseId = toWarehouseId;
        SentUtc = sentUtc;
        // Blank or whitespace notes are stored as null; any other text is trimmed.
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        SentById = userId;
        // Every new transfer starts InTransit; there is no draft step before it is sent.
        Status = TransferStatus.InTransit;
    }

    public string Number { get; private set; }
    public Guid FromWarehouseId { get; private set; }
    public Guid ToWarehouseId { get; private set; }
    public DateTime SentUtc { get; private set; }
    public Guid SentById { get; private set; }
    public DateTime? ReceivedUtc { get; private set; }
    public Guid? ReceivedById { get; private set; }
    public string? Notes { get; private set; }
    public TransferStatus Status { get; private set; }
    public string? RejectReason { get; private set; }
    public Guid? RejectedById { get; private set; }
    public DateTime? RejectedUtc { get; private set; }

    /// <summary>Cuántas veces se ha reenviado este traslado tras ser rechazado.</summary>
    public int Resends { get; private set; }

    /// <summary>Vendedor responsable al enviar la mercadería (null si no se identificó al mensajero).</summary>
    public Guid? SentSellerId { get; private set; }
    public string? SentSellerName { get; private set; }

    /// <summary>Vendedor responsable al recibir. Puede ser distinto del que envió.</summary>
    public Guid? ReceivedSellerId { get; private set; }
    public string? ReceivedSellerName { get; private set; }

    /// <summary>Motivo de la devolución del traslado.</summary>
    public string? ReturnReason { get; private set; }

    public IReadOnlyCollection<StockTransferLine> Lines => _lines;

    /// <summary>Vendedor que entrega la mercadería; contraparte del que la recibe en MarkReceived.</summary>
    public void SetSentSeller(Guid? sellerId, string? sellerName)
    {
        SentSellerId = sellerId;
        // The name is kept only when an id is given; for example, (null, "X") stores null for
        // both.
        SentSellerName = sellerId is null ? null : sellerName;
    }

    /// <summary>Registra por qué se devuelve la mercadería (hasta 500 caracteres).</summary>
    public void SetReturnReason(string reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
            throw new Common.DomainException("transfer.return_reason", "Escriba por qué devuelve el traslado.");
        // Trims the text and keeps at most 500 characters, so a 620-character reason keeps its
        // first 500. Unlike Reject, this has no status check.
        ReturnReason = reason.Trim()[..Math.Min(reason.Trim().Length, 500)];
    }

    public void AddLine(Product product, decimal quantity, decimal unitCost, Guid? lotId, string? serials)
    {
        if (quantity <= 0)
            throw new Common.DomainException("transfer.quantity", "Las cantidades deben ser mayores que cero.");
        // LineNo is the 1-based position, so the third line added gets 3. Because Revise clears
        // the list, numbering restarts at 1 after a resend. AddLine itself checks no status.
        _lines.Add(new StockTransferLine(Id, _lines.Count + 1, product.Id, product.Code, product.Name,
            quantity, unitCost, lotId, serials));
    }

    public void MarkReceived(Guid userId, DateTime nowUtc, Guid? sellerId = null, string? sellerName = null)
    {
        // Only InTransit can be received, so a second call, or a call on a rejected or cancelled
        // transfer, throws.
        if (Status != TransferStatus.InTransit)
            throw new Common.DomainException("transfer.not_in_transit", "El traslado ya fue recibido o anulado.");
        Status = TransferStatus.Received;
        ReceivedById = userId;
        ReceivedUtc = nowUtc;
        ReceivedSellerId = sellerId;
        // Follows the same rule as SetSentSeller: no id means no stored name.
        ReceivedSellerName = sellerId is null ? null : sellerName;
    }

    /// <summary>Destino confirma pero no cuadra: se registra el motivo y la mercadería no entra.</summary>
    public void Reject(Guid userId, string reason, DateTime nowUtc)
    {
        if (Status != TransferStatus.InTransit)
            throw new Common.DomainException("transfer.not_in_transit",
                "El traslado ya fue recibido, rechazado o anulado.");
        if (string.IsNullOrWhiteSpace(reason))
            throw new Common.DomainException("transfer.reject_reason", "Escriba por qué rechaza el traslado.");
        Status = TransferStatus.Rejected;
        // Uses the same trim and 500-character cap as SetReturnReason. Revise does not clear these
        // reject fields.
        RejectReason = reason.Trim()[..Math.Min(reason.Trim().Length, 500)];
        RejectedById = userId;
        RejectedUtc = nowUtc;
    }

    /// <summary>Matriz corrige un traslado rechazado y lo reenvía en el mismo registro:
    /// origen, destino y notas editables, y se vacían las líneas para volver a cargarlas.</summary>
    public void Revise(Guid fromWarehouseId, Guid toWarehouseId, string? notes, DateTime nowUtc)
    {
        if (Status != TransferStatus.Rejected)
            throw new Common.DomainException("transfer.not_rejected", "Solo se corrige un traslado rechazado.");
        if (fromWarehouseId == toWarehouseId)
            throw new Common.DomainException("transfer.same_warehouse", "El origen y el destino deben ser bodegas distintas.");
        FromWarehouseId = fromWarehouseId;
        ToWarehouseId = toWarehouseId;
        Notes = string.IsNullOrWhiteSpace(notes) ? null : notes.Trim();
        // SentUtc takes the resend time, so it shows the latest send; SentById and the sent seller
        // are left as they were.
        SentUtc = nowUtc;
        Status = TransferStatus.InTransit;
        Resends++;
        // The lines are emptied, so the caller must add them again with AddLine for the resent
        // transfer.
        _lines.Clear();
    }

    /// <summary>Anula un traslado en tránsito o rechazado.</summary>
    public void MarkCancelled(Guid userId, DateTime nowUtc)
    {
        switch (Status)
        {
            case TransferStatus.InTransit:
            case TransferStatus.Rejected:
                Status = TransferStatus.Cancelled;
                // Cancellation reuses ReceivedById and ReceivedUtc to record who cancelled and
                // when.
                ReceivedById = userId;
                ReceivedUtc = nowUtc;
                return;
            // Received, Cancelled and any other status end up here and throw.
            default:
                throw new Common.DomainException("transfer.not_in_transit",
                    "El traslado ya fue recibido o anulado.");
        }
    }
}

/// <summary>
/// Holds one transferred product; every value is set once by the internal constructor and has no
/// public setter.
/// </summary>
public class StockTransferLine
{
    private StockTransferLine()
    {
        ProductCode = ProductName = string.Empty;
    }

    internal StockTransferLine(Guid transferId, int lineNo, Guid productId, string code, string name,
        decimal quantity, decimal unitCost, Guid? lotId, string? serials)
    {
        TransferId = transferId;
        LineNo = lineNo;
        ProductId = productId;
        ProductCode = code;
        ProductName = name;
        Quantity = quantity;
        UnitCost = unitCost;
        LotId = lotId;
        Serials = serials;
    }

    public Guid TransferId { get; private set; }
    public int LineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; }
    public string ProductName { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitCost { get; private set; }
    public Guid? LotId { get; private set; }
    public string? Serials { get; private set; }
}
