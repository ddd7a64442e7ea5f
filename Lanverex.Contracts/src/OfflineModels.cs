/*
 * Immutable records holding a register's offline data (business and ticket settings, products,
 * payment methods, categories) and one sale line.
 */
using System;
using System.Collections.Generic;

namespace Lanverex.Contracts;

/// <summary>
/// Only the trailing parameters have defaults, so callers may omit them; GroupSameProducts is true
/// unless set, and the nullable lists may be null.
/// </summary>
public sealed record OfflineSnapshotDto(DateTime GeneratedUtc, Guid RegisterId, string RegisterName, string BusinessName, string TaxId, string TicketHeader, string TicketFooter, int PaperWidthMm, IReadOnlyList<OfflineProductDto> Products, IReadOnlyList<OfflinePaymentMethodDto> PaymentMethods, OfflineBlockDto Block, string? RegisterCode, IReadOnlyList<PrintLine>? TicketHeaderLines, IReadOnlyList<PrintLine>? TicketFooterLines, bool ShowTaxBreakdown, IReadOnlyList<CategoryDto>? Categories, Guid FinalConsumerId, string? FinalConsumerName = null, string? FinalConsumerDocument = null, bool GroupSameProducts = true, Guid? WarehouseId = null, string? TicketDesignJson = null, DocumentFrame? Frame = null);

/// <summary>
/// Discount defaults to zero, and ListPrice, TaxPercent and LiquorTaxPerUnit stay null unless
/// given.
/// </summary>
public sealed record OfflineSaleLineDto(Guid ProductId, string Code, string Name, decimal Quantity, decimal UnitPrice, decimal? ListPrice = null, decimal? TaxPercent = null, decimal? LiquorTaxPerUnit = null, decimal Discount = 0m);
