namespace Lanverex.Contracts;

/// <summary>
/// Línea de un ingreso de mercadería (compra a proveedor), identificando el
/// producto por su <see cref="ProductId"/>.
/// </summary>
public sealed record PurchaseLineInput(Guid ProductId, decimal Quantity, decimal UnitCost);

/// <summary>
/// Payload para registrar un ingreso de mercadería (compra a proveedor).
/// Cada producto de <see cref="Lines"/> se identifica por su ProductId.
/// </summary>
public sealed record PurchaseRequest(
    string SupplierName,
    string? SupplierTaxId,
    string? InvoiceReference,
    string? Notes,
    IReadOnlyList<PurchaseLineInput> Lines);

/// <summary>
/// Línea imputada al registrar un ingreso de mercadería (compra a proveedor).
/// <para>
/// <see cref="Presentation"/> y <see cref="Factor"/> indican la unidad en la que se compró:
/// la presentación (p. ej. «Caja 12») y la cantidad de piezas de stock por una unidad de esa
/// presentación. Si no hay presentación trazada, viajan como NULL/1 y se imputan en unidades.
/// </para>
/// </summary>
public sealed record PurchaseLineDto(
    string Code,
    string Name,
    decimal Quantity,
    decimal UnitCost,
    decimal Total,
    decimal DiscountPercent = 0m,
    decimal TaxPercent = 0m,
    decimal Tax = 0m,
    decimal NetUnitCost = 0m,
    decimal LiquorTax = 0m,
    decimal SugaryDrinkTax = 0m,
    decimal UltraProcessedTaxPercent = 0m,
    decimal UltraProcessedTax = 0m,
    string? Presentation = null,
    decimal Factor = 1m);
