using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Faltante de una bodega concreta: una salida o un traslado que dejó el stock
/// debajo de cero. Es una caja de entrada para que alguien le dé salida
/// (reintegro al saldo, averiguación, conteo). No impide nada: el negocio sigue vendiendo.
/// </summary>
public class StockShortage : Entity
{
    private StockShortage()
    {
        DocumentNumber = string.Empty; // Silencia CS8618 cuando EF hidrata la entidad.
    }

    public StockShortage(Guid productId, Guid warehouseId, decimal quantity, decimal balanceAfter,
        MovementType movementType, string documentNumber, Guid? documentId, DateTime occurredUtc, Guid userId)
    {
        // Quantity is positive while BalanceAfter is negative. A balance of 3 followed by an
        // outflow of 5 gives Quantity 2 and BalanceAfter -2.
        if (quantity <= 0)
            throw new DomainException("shortage.quantity", "El faltante necesita una cantidad positiva.");

        ProductId = productId;
        WarehouseId = warehouseId;
        Quantity = quantity;
        BalanceAfter = balanceAfter;
        MovementType = movementType;
        DocumentNumber = documentNumber;
        DocumentId = documentId;
        OccurredUtc = occurredUtc;
        UserId = userId;
        // Every shortage starts pending, whatever the caller knows.
        Status = StockShortageStatus.Pending;
    }

    public Guid ProductId { get; private set; }
    public Guid WarehouseId { get; private set; }

    /// <summary>Unidades que dejó la salida por debajo de cero en esa bodega.</summary>
    public decimal Quantity { get; private set; }

    /// <summary>Saldo de esa bodega tras el movimiento: en negativo, no recortado en 0.</summary>
    public decimal BalanceAfter { get; private set; }

    public MovementType MovementType { get; private set; }

    /// <summary>Número del documento (“SAL 15”) y su id, para ir de la lista hasta él.</summary>
    public string DocumentNumber { get; private set; }

    public Guid? DocumentId { get; private set; }
    public DateTime OccurredUtc { get; private set; }
    public Guid UserId { get; private set; }

    public StockShortageStatus Status { get; private set; }
    public DateTime? ResolvedUtc { get; private set; }
    public Guid? ResolvedById { get; private set; }
    public string? ResolvedByName { get; private set; }

    /// <summary>Reintegró al saldo, averiguó el qué-pasó o hizo el conteo. A texto libre.</summary>
    public string? Resolution { get; private set; }

    /// <summary>No borra nada: deja escrito qué se hizo y quién lo hizo.</summary>
    public void Resolve(Guid userId, string userName, string note, DateTime nowUtc)
    {
        // A second resolve throws, so the first resolver and note are never overwritten.
        if (Status == StockShortageStatus.Resolved)
            throw new DomainException("shortage.resolved", "Este faltante ya está resuelto.");
        if (string.IsNullOrWhiteSpace(note))
            throw new DomainException("shortage.note_required", "Escriba qué se hizo con el faltante.");

        Status = StockShortageStatus.Resolved;
        ResolvedById = userId;
        // The name is stored next to the id, so the record reads without looking up the user.
        ResolvedByName = userName;
        Resolution = note.Trim();
        ResolvedUtc = nowUtc;
    }
}
