using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Una unidad con número único: pasa de bodega a la venta y, si vuelve, regresa a dónde
/// estaba. Permite saber a quién se le vendió tal dispositivo y si sigue en garantía.
/// </summary>
public class SerialItem : Entity
{
    public SerialItem(Guid productId, string serial, Guid warehouseId, string sourceDocument)
    {
        if (string.IsNullOrWhiteSpace(serial))
            throw new DomainException("serial.required", "Indique el número de serie.");
        ProductId = productId;
        // The serial is trimmed and upper-cased, so case and surrounding spaces do not make two
        // serials different.
        Serial = serial.Trim().ToUpperInvariant();
        WarehouseId = warehouseId;
        Status = SerialStatus.InStock;
        SourceDocument = sourceDocument;
    }

    private SerialItem() { Serial = string.Empty; }

    public Guid ProductId { get; private set; }
    public string Serial { get; private set; }
    public Guid WarehouseId { get; private set; }
    public SerialStatus Status { get; private set; }

    /// <summary>Documento por el que entró: compra o ensamble.</summary>
    public string SourceDocument { get; private set; }

    public Guid? SaleId { get; private set; }
    public string? SaleNumber { get; private set; }
    public Guid? CustomerId { get; private set; }
    public DateTime? SoldUtc { get; private set; }
    public DateOnly? WarrantyUntil { get; private set; }

    /// <summary>
    /// Returned units can be sold, moved or written off just like InStock ones.
    /// </summary>
    public bool IsAvailable => Status is SerialStatus.InStock or SerialStatus.Returned;

    /// <summary>
    /// Selling a returned unit overwrites the previous sale, customer and warranty data.
    /// </summary>
    public void Sell(Guid saleId, string saleNumber, Guid customerId, DateTime soldUtc, DateOnly? warrantyUntil)
    {
        if (!IsAvailable)
            throw new DomainException("serial.not_available",
                $"La serie {Serial} no está disponible para la venta.");
        Status = SerialStatus.Sold;
        SaleId = saleId;
        SaleNumber = saleNumber;
        CustomerId = customerId;
        SoldUtc = soldUtc;
        WarrantyUntil = warrantyUntil;
    }

    /// <summary>La unidad vuelve de una devolución y regresa a bodega, disponible de nuevo.</summary>
    public void Return(Guid warehouseId)
    {
        // Only sold units can come back. The sale data is kept after the return.
        if (Status != SerialStatus.Sold)
            throw new DomainException("serial.not_sold",
                $"La serie {Serial} no figura como vendida.");
        Status = SerialStatus.Returned;
        WarehouseId = warehouseId;
    }

    /// <summary>La serie viaja con su unidad en un traslado.</summary>
    /// <summary><paramref name="inTransit"/>: el stock viaja; la serie también, y no queda disponible hasta que llegue.</summary>
    public void MoveTo(Guid warehouseId, bool inTransit)
    {
        // Allowed from InStock, Returned or InTransit. A returned unit becomes InStock or
        // InTransit and loses its Returned status. Calling with inTransit false receives a unit in
        // transit.
        if (!IsAvailable && Status != SerialStatus.InTransit)
            throw new DomainException("serial.not_available",
                $"La serie {Serial} no está disponible.");
        WarehouseId = warehouseId;
        Status = inTransit ? SerialStatus.InTransit : SerialStatus.InStock;
    }

    /// <summary>
    /// WrittenOff is final: no method here moves a unit out of it.
    /// </summary>
    public void WriteOff()
    {
        if (!IsAvailable)
            throw new DomainException("serial.not_available",
                $"La serie {Serial} no está disponible.");
        Status = SerialStatus.WrittenOff;
    }
}
