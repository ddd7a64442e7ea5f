/*
 * Immutable records for filtering vouchers by direction, date range, concept, warehouse and text
 * with paging, for reporting voucher totals with per-concept and per-product breakdowns, and for
 * requesting product labels by copy count.
 */
namespace Lanverex.Contracts;

/// <summary>Filtro para consultar comprobantes.</summary>
public sealed record VoucherQuery(
    VoucherDirection Direction,
    DateOnly? From = null,
    DateOnly? To = null,
    VoucherConcept? Concept = null,
    Guid? WarehouseId = null,
    string? Search = null,
    int Skip = 0,
    int Take = 50);

/// <summary>
/// Report for one direction over the From–To range, giving document count, quantity and total plus
/// breakdown lists by concept and by product.
/// </summary>
public sealed record VoucherReportDto(
    VoucherDirection Direction,
    DateOnly From,
    DateOnly To,
    int Documents,
    decimal Quantity,
    decimal Total,
    IReadOnlyList<VoucherConceptTotalDto> ByConcept,
    IReadOnlyList<VoucherProductTotalDto> ByProduct);

/// <summary>
/// Breakdown row holding the document count, quantity and total for a single concept.
/// </summary>
public sealed record VoucherConceptTotalDto(VoucherConcept Concept, int Documents, decimal Quantity, decimal Total);

/// <summary>
/// Per-product row that carries the product's code and name next to its identifier, with its
/// quantity and total.
/// </summary>
public sealed record VoucherProductTotalDto(
    Guid ProductId,
    string Code,
    string Name,
    decimal Quantity,
    decimal Total);

/// <summary>Un producto a etiquetar, con sus copias.</summary>
public sealed record LabelItemInput(Guid ProductId, int Copies);
