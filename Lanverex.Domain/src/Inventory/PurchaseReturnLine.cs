using Lanverex.Domain.Common;

namespace Lanverex.Domain.Inventory;

/// <summary>
/// Línea de una devolución: qué se devuelve, su base y su IVA firmados, y el costo a restar
/// del inventario — el que dejó la compra para ESE lote.
/// </summary>
public class PurchaseReturnLine
{
    /// <summary>
    /// The constructor below copies product and lot data from the purchase line, so later catalog
    /// changes do not alter it.
    /// </summary>
    private PurchaseReturnLine()
    {
        ProductCode = ProductName = string.Empty; // Silencia CS8618 cuando EF hidrata la entidad.
    }

    internal PurchaseReturnLine(Guid returnId, int lineNo, PurchaseEntryLine source,
        decimal quantity, decimal taxableBase, decimal tax, decimal additionalTaxes, string? serials)
    {
        PurchaseReturnId = returnId;
        LineNo = lineNo;
        // Keeps the purchase line number so this line can be traced to the line it returns.
        PurchaseLineNo = source.LineNo;
        ProductId = source.ProductId;
        ProductCode = source.ProductCode;
        ProductName = source.ProductName;
        Quantity = quantity;
        // El costo neto de la compra, con el que reingresó esta mercancía al stock.
        UnitCost = source.NetUnitCost > 0 ? source.NetUnitCost : source.UnitCost;
        Base = taxableBase;
        // The percent comes from the purchase line, but the tax amount comes from the caller. The
        // two are not checked against each other.
        TaxPercent = source.TaxPercent;
        Tax = tax;
        AdditionalTaxes = additionalTaxes;
        // De qué lote sale.
        LotNumber = source.LotNumber;
        // Serials are stored as given, without trimming.
        Serials = string.IsNullOrWhiteSpace(serials) ? null : serials;
    }

    public Guid PurchaseReturnId { get; private set; }
    public int LineNo { get; private set; }
    public int PurchaseLineNo { get; private set; }
    public Guid ProductId { get; private set; }
    public string ProductCode { get; private set; }
    public string ProductName { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal UnitCost { get; private set; }
    public decimal Base { get; private set; }
    public decimal TaxPercent { get; private set; }
    public decimal Tax { get; private set; }
    public decimal AdditionalTaxes { get; private set; }
    public string? LotNumber { get; private set; }
    public string? Serials { get; private set; }
}
