namespace Lanverex.Contracts;

/// <summary>Purchase-scoped return-line snapshot rendered by the devolución modal.</summary>
/// <remarks>Column order = <c>returnsScopedView</c> (mod_purchase.js:906): LineNo / Código / Producto / Cantidad / Costo / Subtotal / IVA(percent) / Tax. Returned-and-pending are excluded. LotNumber/Serials nullable — Serials is the captured Product.SerialNo echoed back raw.</remarks>
public sealed record PurchaseReturnLineDto(
    int     LineNo,
    string  Code,
    string  Name,
    decimal Quantity,
    decimal UnitCost,
    decimal Base,
    decimal TaxPercent,
    decimal Tax,
    decimal AdditionalTaxes,
    string? LotNumber,
    string? Serials);
